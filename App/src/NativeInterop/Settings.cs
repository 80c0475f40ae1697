/*
 * Keeps app preferences as DWORD values under one current-user registry key, and picks UI text by
 * the current language index. RegistrySettings swallows every registry error: a read returns the
 * fallback and a write does nothing. Localization loads its index from the "Lang" value, clamped
 * to the Names range. Translate, FileNoun and Culture all branch on that index: 0 is English, 1 is
 * Russian, and higher indexes look up the English text in a translation table.
 */
using System;
using System.Globalization;
using Microsoft.Win32;

namespace App.NativeInterop
{
    /// <summary>App preferences, stored in the registry.</summary>
    internal static class RegistrySettings
    {
        private const string Key = @"HKEY_CURRENT_USER\Software\ShiftConvert";

        public static int ReadSetting(string name, int fallback)
        {
            // A value stored as any kind other than a DWORD also returns the fallback, for example
            // a string value or a missing key that yields null.
            try { var value = Registry.GetValue(Key, name, fallback); return value is int ? (int)value : fallback; }
            catch { return fallback; }
        }

        public static void WriteSetting(string name, int value)
        {
            try { Registry.SetValue(Key, name, value, RegistryValueKind.DWord); }
            catch { }
        }
    }

    /// <summary>Language support.</summary>
    internal static class Localization
    {
        public static readonly string[] Names = { "English", "Russian", "Ukrainian", "Spanish", "German", "French", "Portuguese", "Chinese", "Japanese" };
        private static readonly string[] Cultures = { "", "ru-RU", "uk-UA", "es-ES", "de-DE", "fr-FR", "pt-BR", "zh-CN", "ja-JP" };
        public static int Lang;
        public static bool IsEnglish { get => Lang == 0; set => Lang = value ? 0 : 1; }

        /// <summary>
        /// Clamped to the Names range: a stored 12 loads as 8, and a stored -3 loads as 0.
        /// </summary>
        public static void LoadLanguage() => Lang = Math.Max(0, Math.Min(Names.Length - 1, RegistrySettings.ReadSetting("Lang", 0)));

        public static void SetLanguage(int language)
        {
            Lang = language;
            RegistrySettings.WriteSetting("Lang", language);
        }

        public static string Translate(string russian, string english)  // (russian, english)
        {
            if (Lang == 0) return english;
            if (Lang == 1) return russian;
            // Table rows start at language index 2, so Lang 3 reads entry 1; a missing key, a
            // short row or a null entry falls back to the English text.
            return LocalizedStrings.Table.TryGetValue(english, out var translations) && Lang - 2 < translations.Length && translations[Lang - 2] != null ? translations[Lang - 2] : english;
        }

        public static string FileNoun(int count)
        {
            switch (Lang)
            {
                // Russian and Ukrainian pass three noun forms to ConversionPlanner.PluralForm;
                // Chinese and Japanese return one form for every count.
                case 1: return ConversionPlanner.PluralForm(count, "файл", "файла", "файлов");
                case 2: return ConversionPlanner.PluralForm(count, "файл", "файли", "файлів");
                case 3: return count == 1 ? "archivo" : "archivos";
                case 4: return count == 1 ? "Datei" : "Dateien";
                case 5: return count == 1 ? "fichier" : "fichiers";
                case 6: return count == 1 ? "arquivo" : "arquivos";
                case 7: return "个文件";
                case 8: return "ファイル";
                default: return count == 1 ? "file" : "files";
            }
        }
        /// <summary>
        /// Any failure of the culture lookup yields the invariant culture.
        /// </summary>
        public static CultureInfo Culture { get { try { return Lang == 0 ? CultureInfo.InvariantCulture : CultureInfo.GetCultureInfo(Cultures[Lang]); } catch { return CultureInfo.InvariantCulture; } } }
    }
}
