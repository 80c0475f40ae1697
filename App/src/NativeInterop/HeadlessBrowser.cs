/*
 * Starts a headless Chrome browser with a throwaway profile and drives one of its tabs over the
 * DevTools protocol. The private constructor launches the process and polls the DevToolsActivePort
 * file for the debugging port. Launch then calls Attach, which asks the browser's /json/list
 * endpoint for a page target and opens a WebSocket to it. SendCommand, Evaluate and Navigate each
 * send one JSON command over that socket and block until the reply with the matching id arrives.
 * Dispose closes the browser, kills the process if needed and deletes the profile folder.
 */
namespace App.NativeInterop;

using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

/// <summary>
/// Автономный Chrome, управляемый по DevTools WebSocket.
/// </summary>
internal sealed class HeadlessBrowser : IDisposable
{
    /// <summary>Каталог временного профиля браузера.</summary>
    private readonly string profile;
    /// <summary>Процесс браузера.</summary>
    private readonly System.Diagnostics.Process launcher;
    /// <summary>Порт отладки из DevToolsActivePort.</summary>
    private readonly string port;
    /// <summary>Путь DevTools-сокета браузера из DevToolsActivePort.</summary>
    private readonly string browserPath;
    /// <summary>Соединение DevTools с одной вкладкой.</summary>
    private ClientWebSocket? page;
    /// <summary>Последний выданный id команды.</summary>
    private int nextId;

    /// <summary>Запускает браузер и ждёт порт отладки.</summary>
    private HeadlessBrowser(string browserPath, string profile)
	{
	    this.profile = profile;
        Directory.CreateDirectory(profile);
        // With --remote-debugging-port=0 the browser picks a free port itself, and the private
        // profile folder keeps this instance apart from any other running browser.
        string args = "--headless --disable-gpu --no-first-run --no-default-browser-check --disable-extensions --hide-scrollbars --remote-debugging-port=0 --user-data-dir=\"" + profile + "\" about:blank";
        this.launcher = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(browserPath, args) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = profile });
        // The browser writes the chosen port as the first line of this file and its DevTools
        // socket path as the second. The loop polls for the file every 40 ms for up to 30 seconds.
        // The constructor parameter browserPath is the executable, while this.browserPath receives
        // that second line.
        string reported = Path.Combine(profile, "DevToolsActivePort");
        System.Diagnostics.Stopwatch started = System.Diagnostics.Stopwatch.StartNew();
        while (started.ElapsedMilliseconds < 30000)
        {
            try
            {
                if (File.Exists(reported))
                {
                    string[] lines = File.ReadAllLines(reported);
                    // The file can be seen before it is fully written, so it is accepted only once
                    // it has two lines and a non-blank port. An IOException from reading it
                    // mid-write just leads to another try.
                    if (lines.Length >= 2 && lines[0].Trim().Length > 0)
                    {
                        this.port = lines[0].Trim();
                        this.browserPath = lines[1].Trim();
                        return;
                    }
                }
            }
            catch (IOException) { }
            System.Threading.Thread.Sleep(40);
        }
        // After 30 seconds the message records whether the process already exited, and with which
        // exit code.
        Exception failed = new Exception("browser did not start (launcher " + (this.launcher.HasExited ? "exit " + this.launcher.ExitCode : "running") + ")");
        // Launch gets no instance to dispose, so the process and profile are released here.
        this.Dispose();
        throw failed;
    }

    /// <summary>Запускает браузер и подключается к вкладке.</summary>
    public static HeadlessBrowser Launch(string browserPath, string profile)
    {
        HeadlessBrowser browser = new HeadlessBrowser(browserPath, profile);
        // Attach runs on the thread pool and is waited on synchronously. If it fails, Dispose runs
        // before rethrowing, because the caller never receives the instance.
        try { Task.Run(() => browser.Attach()).GetAwaiter().GetResult(); }
        catch { browser.Dispose(); throw; }
        return browser;
    }
    /// <summary>Сериализатор сообщений DevTools.</summary>
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 256 };
    /// <summary>Подключается к вкладке.</summary>
    async Task Attach()
    {
        // Polls /json/list every 100 ms and connects to the first target whose type is page and
        // that has a webSocketDebuggerUrl. Errors and lists without a page are retried until 15
        // seconds have passed. After that the last error is rethrown, or "no page in browser" is
        // thrown when no page ever appeared.
        System.Diagnostics.Stopwatch wait = System.Diagnostics.Stopwatch.StartNew();
        while (true)
        {
            try
            {
                string json;
                using (WebClient client = new WebClient())
                {
                    json = await client.DownloadStringTaskAsync("http://127.0.0.1:" + this.port + "/json/list").ConfigureAwait(false);
                }
                object[] tabs = HeadlessBrowser.Json.Deserialize<object[]>(json);
                for (int tabIndex = 0; tabIndex < tabs.Length; tabIndex++)
                {
                    Dictionary<string, object> tab = (Dictionary<string, object>)tabs[tabIndex];
                    if (tab["type"] as string != "page" || !tab.ContainsKey("webSocketDebuggerUrl")) continue;
                    this.page = new ClientWebSocket();
                    await this.page.ConnectAsync(new Uri((string)tab["webSocketDebuggerUrl"]), CancellationToken.None).ConfigureAwait(false);
                    return;
                }
            }
            catch (Exception) { if (wait.ElapsedMilliseconds > 15000) throw; }
            if (wait.ElapsedMilliseconds > 15000) throw new Exception("no page in browser");
            await Task.Delay(100).ConfigureAwait(false);
        }
    }
    /// <summary>Команда => ответ.</summary>
    public Dictionary<string, object> SendCommand(string method, object? parameters, int timeoutMs = 60000)
    {
        // Blocks the caller until the reply arrives or timeoutMs elapses. The work runs on the
        // thread pool, so the awaits inside never need the caller's own thread.
        return Task.Run(() => this.SendCommandAsync(method, parameters, timeoutMs)).GetAwaiter().GetResult();
    }
    /// <summary>Отправляет команду и ждёт ответ с тем же id.</summary>
    async Task<Dictionary<string, object>> SendCommandAsync(string method, object? parameters, int timeoutMs)
    {
        // Ids start at 1 and are taken atomically, so each command gets its own id. An empty
        // params object is sent when parameters is null.
        int id = Interlocked.Increment(ref this.nextId);
        byte[] request = Encoding.UTF8.GetBytes(Json.Serialize(new Dictionary<string, object> { { "id", id }, { "method", method }, { "params", parameters ?? new Dictionary<string, object>() } }));
        using CancellationTokenSource cancel = new CancellationTokenSource(timeoutMs);
        // One token covers the send and every receive, so timeoutMs bounds the whole exchange.
        // When it expires, the pending send or receive throws.
        await page.SendAsync(new ArraySegment<byte>(request), WebSocketMessageType.Text, true, cancel.Token).ConfigureAwait(false);
        // A message larger than this 64 KiB buffer arrives in several parts, which are appended to
        // the stream until EndOfMessage.
        byte[] chunk = new byte[1 << 16];
        while (true)
        {
            using MemoryStream message = new MemoryStream(); WebSocketReceiveResult part;
            do
            {
                part = await page.ReceiveAsync(new ArraySegment<byte>(chunk), cancel.Token).ConfigureAwait(false);
                if (part.MessageType == WebSocketMessageType.Close) throw new Exception("browser closed the connection");
                message.Write(chunk, 0, part.Count);
            } while (!part.EndOfMessage);
            Dictionary<string, object> answer = HeadlessBrowser.Json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(message.ToArray()));
            // Events and replies to other ids share the socket, so anything without this command's
            // id is read and discarded. An error object in the reply becomes the exception text. A
            // missing or non-object result yields an empty dictionary.
            if (answer.TryGetValue("id", out object idValue) == false || Convert.ToInt32(idValue) != id) continue;
            if (answer.TryGetValue("error", out object error)) throw new Exception(method + ": " + HeadlessBrowser.Json.Serialize(error));
            return answer.TryGetValue("result", out object result) ? result as Dictionary<string, object> ?? new Dictionary<string, object>() : new Dictionary<string, object>();
        }
    }
    /// <summary>Вызывает выражение.</summary>
    public object? Evaluate(string expression)
    {
        // returnByValue asks for the value as JSON rather than a remote object handle. For "1+2"
        // the reply is {result:{type:number,value:3}}, and 3 is returned. null comes back when the
        // result or its value is absent.
        Dictionary<string, object> result = this.SendCommand("Runtime.evaluate", new Dictionary<string, object> { { "expression", expression }, { "returnByValue", true } });
        if (result.TryGetValue("result", out object outer) == false) return null;
        Dictionary<string, object> inner = outer as Dictionary<string, object>;
        return inner != null && inner.TryGetValue("value", out object value) ? value : null;
    }
    /// <summary>Переходит по адресу.</summary>
    public void Navigate(string url)
    {
        // Returns once the browser answers the command; nothing here waits for the page to finish
        // loading.
        this.SendCommand("Page.navigate", new Dictionary<string, object> { { "url", url } });
    }
    /// <summary>Закрывает браузер и страницу.</summary>
    public void Dispose()
    {
        // Each step is guarded separately, so one failure does not stop the rest. Browser.close is
        // sent only while the socket is open and gets 3 seconds. Afterwards the process is killed
        // if it is still running.
        try { if (this.page != null && this.page.State == WebSocketState.Open) this.SendCommand("Browser.close", null, 3000); } catch { }
        try { if (this.page != null) this.page.Dispose(); } catch { }
        try { if (!this.launcher.HasExited) this.launcher.Kill(); } catch { }
        try { this.launcher.Dispose(); } catch { }
        // The profile is deleted only after the process is gone. A deletion that throws is retried
        // every 100 ms, up to 40 attempts (about 4 seconds), and is then given up silently.
        for (int attempt = 0; attempt < 40; attempt++) { try { if (Directory.Exists(this.profile)) Directory.Delete(this.profile, true); } catch { Thread.Sleep(100); continue; } break; }
    }
}
