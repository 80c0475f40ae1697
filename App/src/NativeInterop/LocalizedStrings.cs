/*
 * Keeps the app's translated UI text in one static lookup table. Each key is a string that is
 * mostly the English wording itself, and it maps to an array of translations in a fixed language
 * order. Some keys are fragments with leading or trailing spaces, or a trailing colon, and their
 * translations carry that spacing along.
 */
namespace App.NativeInterop {

/// <summary>
/// Holds only data. The table is filled when the type is first used. The collection initializer
/// calls Add, so a duplicated key would throw at that point and leave the type unusable through a
/// TypeInitializationException.
/// </summary>
static class LocalizedStrings {
 /// <summary>
 /// The arrays list the languages in the same order for each key: Ukrainian, Spanish, German,
 /// French, Portuguese, Simplified Chinese, Japanese. Keys use the default ordinal, case-sensitive
 /// comparer, so a lookup must match exactly, including em dashes, "…" and surrounding spaces. The
 /// indexer throws KeyNotFoundException for an absent key, while TryGetValue returns false instead.
 /// Fragments keep their shape across languages; for " of ", for example, the Chinese and Japanese
 /// entries are " / ". Some translations are shortened, such as "Komprim." and "Hintergr.", and
 /// entries containing "\n" span two lines.
 /// </summary>
 public static readonly System.Collections.Generic.Dictionary<string, string[]> Table =
  new System.Collections.Generic.Dictionary<string, string[]> {
    {"Pause", new [] { "Пауза", "Pausa", "Pause", "Pause", "Pausar", "暂停", "一時停止" }},
    {" — paused", new [] { " — на паузі", " — en pausa", " — pausiert", " — en pause", " — em pausa", " — 已暂停", " — 一時停止中" }},
    {"Start with Windows", new [] { "Запускати разом з Windows", "Iniciar con Windows", "Mit Windows starten", "Lancer avec Windows", "Iniciar com o Windows", "开机启动", "Windows と同時に起動" }},
    {"Settings", new [] { "Налаштування", "Ajustes", "Einstellungen", "Réglages", "Configurações", "设置", "設定" }},
    {"How it works", new [] { "Як це працює", "Cómo funciona", "So funktioniert's", "Comment ça marche", "Como funciona", "使用方法", "使い方" }},
    {"Quit", new [] { "Вихід", "Salir", "Beenden", "Quitter", "Sair", "退出", "終了" }},
    {"Sound", new [] { "Звук", "Sonido", "Ton", "Son", "Som", "声音", "サウンド" }},
    {"Theme", new [] { "Тема", "Tema", "Design", "Thème", "Tema", "主题", "テーマ" }},
    {"Language", new [] { "Мова", "Idioma", "Sprache", "Langue", "Idioma", "语言", "言語" }},
    {"Volume", new [] { "Гучність", "Volumen", "Lautstärke", "Volume", "Volume", "音量", "音量" }},
    {"Off", new [] { "Вимк", "Apagado", "Aus", "Coupé", "Desligado", "关", "オフ" }},
    {"Quiet", new [] { "Тихо", "Bajo", "Leise", "Faible", "Baixo", "小", "小" }},
    {"Normal", new [] { "Звичайно", "Normal", "Normal", "Normal", "Normal", "中", "中" }},
    {"Loud", new [] { "Гучно", "Alto", "Laut", "Fort", "Alto", "大", "大" }},
    {"Example — move the mouse around the ring", new [] { "Приклад — поводи мишкою по кільцю", "Ejemplo: mueve el ratón por el anillo", "Beispiel – Maus über den Ring bewegen", "Exemple : passez la souris sur l'anneau", "Exemplo: passe o mouse pelo anel", "示例：在圆环上移动鼠标", "例：リングの上でマウスを動かす" }},
    {"Appearance", new [] { "Оформлення", "Apariencia", "Darstellung", "Apparence", "Aparência", "外观", "外観" }},
    {"Dark", new [] { "Темна", "Oscuro", "Dunkel", "Sombre", "Escuro", "深色", "ダーク" }},
    {"Light", new [] { "Світла", "Claro", "Hell", "Clair", "Claro", "浅色", "ライト" }},
    {"Match Windows", new [] { "Як у Windows", "Como Windows", "Wie Windows", "Comme Windows", "Como o Windows", "跟随系统", "Windows に合わせる" }},
    {"App language", new [] { "Мова програми", "Idioma de la app", "Sprache der App", "Langue de l'app", "Idioma do app", "应用语言", "アプリの言語" }},
    {"Installed — you're all set", new [] { "Встановлено — все готово", "Instalado: todo listo", "Installiert – alles bereit", "Installé — tout est prêt", "Instalado — tudo pronto", "安装完成", "インストール完了" }},
    {"Drag any file", new [] { "Тягни будь-який файл", "Arrastra un archivo", "Datei ziehen", "Glissez un fichier", "Arraste um arquivo", "拖动任意文件", "ファイルをドラッグ" }},
    {"Tap Shift", new [] { "Натисни Shift", "Pulsa Shift", "Shift drücken", "Appuyez sur Shift", "Aperte Shift", "按一下 Shift", "Shift を押す" }},
    {"Drop on a format", new [] { "Кинь на формат", "Suelta en un formato", "Auf Format ablegen", "Déposez sur un format", "Solte em um formato", "放到目标格式上", "形式の上にドロップ" }},
    {"Got it", new [] { "Зрозуміло", "Entendido", "Verstanden", "Compris", "Entendi", "知道了", "OK" }},
    {"Tap Shift again for tools. The new file appears next to the original.", new [] { "Ще раз Shift — інструменти. Готовий файл з'явиться поруч з оригіналом.", "Pulsa Shift otra vez para las herramientas. El archivo nuevo aparece junto al original.", "Shift erneut drücken für Werkzeuge. Die neue Datei erscheint neben dem Original.", "Appuyez encore sur Shift pour les outils. Le nouveau fichier apparaît à côté de l'original.", "Aperte Shift de novo para as ferramentas. O novo arquivo aparece ao lado do original.", "再按一次 Shift 可切换到工具。新文件会保存在原文件旁边。", "もう一度 Shift を押すとツールに切り替わります。新しいファイルは元のファイルの隣に保存されます。" }},
    {"Right-click the tray icon near the clock", new [] { "Правий клік по значку в треї біля годинника", "Clic derecho en el icono de la bandeja, junto al reloj", "Rechtsklick auf das Tray-Symbol neben der Uhr", "Clic droit sur l'icône près de l'horloge", "Clique direito no ícone da bandeja, perto do relógio", "右键点击时钟旁的托盘图标", "時計の横のトレイアイコンを右クリック" }},
    {"Settings — right-click the tray icon", new [] { "Налаштування — правий клік по значку в треї", "Ajustes: clic derecho en el icono de la bandeja", "Einstellungen – Rechtsklick auf das Tray-Symbol", "Réglages : clic droit sur l'icône de la zone de notification", "Configurações — clique direito no ícone da bandeja", "设置：右键点击托盘图标", "設定：トレイアイコンを右クリック" }},
    {"(old welcome text, no longer shown)", new [] { "Ще раз Shift — інструменти. Готовий файл з'явиться поруч з оригіналом.\nНалаштування (звук, тема, мова) — правий клік по значку в треї біля годинника.", "Pulsa Shift otra vez para las herramientas. El archivo nuevo aparece junto al original.\nAjustes (sonido, tema, idioma): clic derecho en el icono de la bandeja, junto al reloj.", "Shift erneut drücken für Werkzeuge. Die neue Datei erscheint neben dem Original.\nEinstellungen (Ton, Design, Sprache): Rechtsklick auf das Tray-Symbol neben der Uhr.", "Appuyez encore sur Shift pour les outils. Le nouveau fichier apparaît à côté de l'original.\nRéglages (son, thème, langue) : clic droit sur l'icône près de l'horloge.", "Aperte Shift de novo para as ferramentas. O novo arquivo aparece ao lado do original.\nConfigurações (som, tema, idioma): clique direito no ícone da bandeja, perto do relógio.", "再按一次 Shift 可切换到工具。新文件会保存在原文件旁边。\n设置（声音、主题、语言）：右键点击时钟旁的托盘图标。", "もう一度 Shift を押すとツールに切り替わります。新しいファイルは元のファイルの隣に保存されます。\n設定（サウンド、テーマ、言語）：時計の横のトレイアイコンを右クリック。" }},
    {"formats", new [] { "формати", "formatos", "Formate", "formats", "formatos", "格式", "形式" }},
    {"tools", new [] { "інструменти", "herramientas", "Werkzeuge", "outils", "ferramentas", "工具", "ツール" }},
    {"pick a format", new [] { "обери формат", "elige un formato", "Format wählen", "choisissez un format", "escolha um formato", "选择格式", "形式を選択" }},
    {"pick an action", new [] { "обери дію", "elige una acción", "Aktion wählen", "choisissez une action", "escolha uma ação", "选择操作", "操作を選択" }},
    {"Compress", new [] { "Стиснути", "Comprimir", "Komprim.", "Compresser", "Comprimir", "压缩", "圧縮" }},
    {"Crop", new [] { "Обрізати", "Recortar", "Zuschnitt", "Recadrer", "Recortar", "裁剪", "切り抜き" }},
    {"Add BG", new [] { "Фон", "Fondo", "Hintergr.", "Fond", "Fundo", "加背景", "背景" }},
    {"Enhance", new [] { "Покращити", "Mejorar", "Verbessern", "Améliorer", "Melhorar", "增强", "高画質化" }},
    {"Upscale", new [] { "Збільшити", "Ampliar", "Vergrößern", "Agrandir", "Ampliar", "放大", "拡大" }},
    {"Float", new [] { "Полиця", "Flotar", "Ablage", "Épingler", "Flutuar", "悬浮", "フロート" }},
    {"Mute", new [] { "Без звуку", "Silenciar", "Stumm", "Muet", "Sem som", "静音", "ミュート" }},
    {"Done", new [] { "Готово", "Listo", "Fertig", "Terminé", "Pronto", "完成", "完了" }},
    {"Done: ", new [] { "Готово: ", "Listo: ", "Fertig: ", "Terminé : ", "Pronto: ", "完成：", "完了：" }},
    {" of ", new [] { " з ", " de ", " von ", " sur ", " de ", " / ", " / " }},
    {"Opening…", new [] { "Відкриваю…", "Abriendo…", "Öffne…", "Ouverture…", "Abrindo…", "正在打开…", "開いています…" }},
    {"Saving", new [] { "Зберігаю", "Guardando", "Speichere", "Enregistrement", "Salvando", "正在保存", "保存中" }},
    {"Compressing", new [] { "Стискаю", "Comprimiendo", "Komprimiere", "Compression", "Comprimindo", "正在压缩", "圧縮中" }},
    {"Cropping", new [] { "Обрізаю", "Recortando", "Schneide zu", "Recadrage", "Recortando", "正在裁剪", "切り抜き中" }},
    {"Enhancing", new [] { "Покращую", "Mejorando", "Verbessere", "Amélioration", "Melhorando", "正在增强", "高画質化中" }},
    {"Enhanced", new [] { "Покращено", "Mejorado", "Verbessert", "Amélioré", "Melhorado", "已增强", "高画質化しました" }},
    {"Upscaling", new [] { "Збільшую", "Ampliando", "Vergrößere", "Agrandissement", "Ampliando", "正在放大", "拡大中" }},
    {"Upscaled ×2", new [] { "Збільшено ×2", "Ampliado ×2", "Vergrößert ×2", "Agrandi ×2", "Ampliado ×2", "已放大 ×2", "×2 に拡大しました" }},
    {"Removing audio", new [] { "Прибираю звук", "Quitando audio", "Entferne Ton", "Suppression de l'audio", "Removendo áudio", "正在移除音频", "音声を削除中" }},
    {"Audio removed", new [] { "Звук видалено", "Audio eliminado", "Ton entfernt", "Audio supprimé", "Áudio removido", "已移除音频", "音声を削除しました" }},
    {"Already well compressed — no gain", new [] { "Вже добре стиснуто — виграшу немає", "Ya está bien comprimido", "Bereits gut komprimiert", "Déjà bien compressé", "Já está bem comprimido", "已充分压缩，无法更小", "すでに十分圧縮されています" }},
    {"Save", new [] { "Зберегти", "Guardar", "Speichern", "Enregistrer", "Salvar", "保存", "保存" }},
    {"Reset", new [] { "Скинути", "Restablecer", "Zurücksetzen", "Réinitialiser", "Redefinir", "重置", "リセット" }},
    {"Free", new [] { "Вільно", "Libre", "Frei", "Libre", "Livre", "自由", "自由" }},
    {"Auto", new [] { "Авто", "Auto", "Auto", "Auto", "Auto", "自动", "自動" }},
    {"Add background", new [] { "Додати фон", "Añadir fondo", "Hintergrund hinzufügen", "Ajouter un fond", "Adicionar fundo", "添加背景", "背景を追加" }},
    {"Background image", new [] { "Фонове зображення", "Imagen de fondo", "Hintergrundbild", "Image de fond", "Imagem de fundo", "背景图片", "背景画像" }},
    {"Your image", new [] { "Своє зображення", "Tu imagen", "Eigenes Bild", "Votre image", "Sua imagem", "你的图片", "自分の画像" }},
    {"Custom colour", new [] { "Свій колір", "Color propio", "Eigene Farbe", "Couleur perso", "Cor personalizada", "自定义颜色", "カスタムカラー" }},
    {"Colour as HEX", new [] { "Колір у HEX", "Color en HEX", "Farbe als HEX", "Couleur en HEX", "Cor em HEX", "HEX 颜色", "HEX カラー" }},
    {"Padding", new [] { "Відступ", "Margen", "Abstand", "Marge", "Margem", "边距", "余白" }},
    {"Corners", new [] { "Кути", "Esquinas", "Ecken", "Coins", "Cantos", "圆角", "角丸" }},
    {"Shadow", new [] { "Тінь", "Sombra", "Schatten", "Ombre", "Sombra", "阴影", "影" }},
    {"Images", new [] { "Зображення", "Imágenes", "Bilder", "Images", "Imagens", "图片", "画像" }},
    {"Remove from shelf", new [] { "Прибрати з полиці", "Quitar", "Entfernen", "Retirer", "Remover", "移除", "取り除く" }},
    {"Couldn't do it", new [] { "Не вийшло", "No se pudo", "Fehlgeschlagen", "Échec", "Não deu certo", "操作失败", "失敗しました" }},
    {"Couldn't convert", new [] { "Не вдалося конвертувати", "No se pudo convertir", "Konvertieren fehlgeschlagen", "Conversion impossible", "Não foi possível converter", "转换失败", "変換できませんでした" }},
    {"Couldn't compress", new [] { "Не вдалося стиснути", "No se pudo comprimir", "Komprimieren fehlgeschlagen", "Compression impossible", "Não foi possível comprimir", "压缩失败", "圧縮できませんでした" }},
    {"Couldn't crop", new [] { "Не вдалося обрізати", "No se pudo recortar", "Zuschneiden fehlgeschlagen", "Recadrage impossible", "Não foi possível recortar", "裁剪失败", "切り抜きできませんでした" }},
    {"Couldn't open", new [] { "Не вдалося відкрити", "No se pudo abrir", "Öffnen fehlgeschlagen", "Ouverture impossible", "Não foi possível abrir", "无法打开", "開けませんでした" }},
    {"Couldn't save", new [] { "Не вдалося зберегти", "No se pudo guardar", "Speichern fehlgeschlagen", "Enregistrement impossible", "Não foi possível salvar", "保存失败", "保存できませんでした" }},
    {"Couldn't read the image", new [] { "Не вдалося прочитати зображення", "No se pudo leer la imagen", "Bild konnte nicht gelesen werden", "Image illisible", "Não foi possível ler a imagem", "无法读取图片", "画像を読み込めませんでした" }},
    {"Couldn't render the SVG", new [] { "Не вдалося відмалювати SVG", "No se pudo renderizar el SVG", "SVG konnte nicht gerendert werden", "Rendu SVG impossible", "Não foi possível renderizar o SVG", "无法渲染 SVG", "SVG を描画できませんでした" }},
    {"Couldn't trace the image", new [] { "Не вдалося векторизувати", "No se pudo vectorizar", "Vektorisieren fehlgeschlagen", "Vectorisation impossible", "Não foi possível vetorizar", "矢量化失败", "ベクター化できませんでした" }},
    {"SVG needs Edge or Chrome installed", new [] { "Для SVG потрібен Edge або Chrome", "SVG necesita Edge o Chrome", "SVG benötigt Edge oder Chrome", "SVG nécessite Edge ou Chrome", "SVG precisa do Edge ou Chrome", "SVG 需要安装 Edge 或 Chrome", "SVG には Edge か Chrome が必要です" }},
    {"This format isn't supported yet", new [] { "Цей формат поки не підтримується", "Este formato aún no es compatible", "Dieses Format wird noch nicht unterstützt", "Ce format n'est pas encore pris en charge", "Este formato ainda não é suportado", "暂不支持此格式", "この形式はまだ対応していません" }},
    {"Mixed or unknown formats", new [] { "Різні або невідомі формати", "Formatos mixtos o desconocidos", "Gemischte oder unbekannte Formate", "Formats mixtes ou inconnus", "Formatos mistos ou desconhecidos", "格式混合或未知", "形式が混在または不明です" }},
    {"Unknown error", new [] { "Невідома помилка", "Error desconocido", "Unbekannter Fehler", "Erreur inconnue", "Erro desconhecido", "未知错误", "不明なエラー" }},
    {"The AI engine didn't start — it needs a graphics card with Vulkan", new [] { "ШІ-рушій не запустився — потрібна відеокарта з Vulkan", "El motor de IA no arrancó: necesita una gráfica con Vulkan", "KI-Engine startete nicht – Grafikkarte mit Vulkan nötig", "Le moteur IA n'a pas démarré — carte graphique Vulkan requise", "O motor de IA não iniciou — requer placa de vídeo com Vulkan", "AI 引擎未启动，需要支持 Vulkan 的显卡", "AI エンジンを起動できません。Vulkan 対応の GPU が必要です" }},
    {"The photo is already large — nothing to enhance", new [] { "Фото вже велике — покращувати нічого", "La foto ya es grande: nada que mejorar", "Foto ist bereits groß – nichts zu verbessern", "La photo est déjà grande — rien à améliorer", "A foto já é grande — nada a melhorar", "图片已经很大，无需增强", "画像はすでに十分な大きさです" }}
  };
}
}
