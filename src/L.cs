/*
 * Holds the interface text for ten languages in memory and decides which language is active. Each
 * language is a key-to-text dictionary. Build fills English first, copies it for every other
 * language, overwrites each copy with translations, and then adds later groups of keys to each
 * language in turn. Initialize picks the active language from a requested culture name or the
 * current UI culture, and Use sets it directly. T reads a string, falling back to English and then
 * to the key itself. The tables are built once, when the class's static fields are first
 * initialized, and are only read after that.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace WelsaTec.OCR
{
    /// <summary>
    /// Static and without instance state: the active language is one process-wide value, so a call
    /// to Initialize or Use changes what every later T call returns, wherever that call is made.
    /// </summary>
    internal static class L {
        /// <summary>
        /// Stays null until Initialize or Use runs, and T treats null as "en", so strings can be
        /// read before either call. After Initialize it always holds an entry of Codes. After Use
        /// it holds the code as the caller passed it, in the caller's casing, whenever the table
        /// knows that code ignoring case.
        /// </summary>
        public static string Language { get; private set; }
        /// <summary>
        /// Maps a culture name to one of the supported codes. Chinese is decided before the general
        /// loop because "zh-CN" comes first in Codes, and its prefix "zh-" would also match
        /// "zh-TW", so every Chinese name would otherwise land on Simplified.
        /// </summary>
        public static void Initialize(string requested) {
            // A null, empty or whitespace-only request falls back to the culture the calling
            // thread uses for its UI, for example "de-AT" on a German-Austrian system.
            string v = string.IsNullOrWhiteSpace(requested) ? System.Globalization.CultureInfo.CurrentUICulture.Name : requested;
            // Any name starting with "zh" becomes Traditional if it contains "TW" or "HK"
            // anywhere, ignoring case, and Simplified otherwise: "zh-HK" gives "zh-TW" and "zh-SG"
            // gives "zh-CN". The else branch starts from "en" and takes the first entry of Codes
            // that equals the name, or whose part before '-' plus '-' begins it. So "fr-CA"
            // matches "fr-", "pt-PT" matches the "pt-" of "pt-BR", and "it-IT" matches nothing and
            // keeps "en".
            if (v.StartsWith("zh", StringComparison.OrdinalIgnoreCase)) Language = v.IndexOf("TW", StringComparison.OrdinalIgnoreCase) >= 0 || v.IndexOf("HK", StringComparison.OrdinalIgnoreCase) >= 0 ? "zh-TW" : "zh-CN";
            else { Language = "en"; foreach (string c in Codes) if (v.Equals(c, StringComparison.OrdinalIgnoreCase) || v.StartsWith(c.Split('-')[0] + "-", StringComparison.OrdinalIgnoreCase)) { Language = c; break; } }
        }
        /// <summary>
        /// Sets the language without any culture mapping. A code the table holds, matched ignoring
        /// case, is kept exactly as given, and anything else gives "en". So "fr-CA" gives "en"
        /// here, though Initialize would give "fr". A null code makes the dictionary's ContainsKey
        /// throw ArgumentNullException.
        /// </summary>
        public static void Use(string code) { Language = all.ContainsKey(code) ? code : "en"; }
        /// <summary>
        /// Looks the key up in the active language first, then in English, and returns the key
        /// itself if neither has it. For example, T("save") under "de" gives "Ausgabe speichern",
        /// and an unknown key "nope" comes back as "nope". Key matching ignores case in the copied
        /// languages but is exact in English, because E built that dictionary with the default
        /// comparer.
        /// </summary>
        public static string T(string key) { Dictionary<string, string> d; string value; if (all.TryGetValue(Language ?? "en", out d) && d.TryGetValue(key, out value)) return value; return all["en"].TryGetValue(key, out value) ? value : key; }
        /// <summary>
        /// Parses a flat "key|value|key|value" list into a new dictionary with the default,
        /// case-sensitive comparer. Items are taken in pairs from the start: a trailing unpaired
        /// item is dropped and a repeated key keeps its last value. A value cannot contain '|'
        /// because it would split into extra items. For example, "a|1|b" gives one entry, a mapped
        /// to 1.
        /// </summary>
        static Dictionary<string, string> E(string values) { string[] p = values.Split('|'); Dictionary<string, string> d = new Dictionary<string, string>(); for (int i = 0; i + 1 < p.Length; i += 2) d[p[i]] = p[i + 1]; return d; }
        /// <summary>
        /// Copies every entry into a dictionary that compares keys ignoring case. Each copied
        /// language therefore starts with the full English set exactly as it stood at the moment of
        /// copying; keys added to English later are not included.
        /// </summary>
        static Dictionary<string, string> Copy(Dictionary<string, string> source) { return new Dictionary<string, string>(source, StringComparer.OrdinalIgnoreCase); }
        /// <summary>
        /// Uses the same pair parsing as E, but writes into an existing dictionary, overwriting
        /// keys it already has and adding new ones. It serves both to replace the English values a
        /// copy inherited and to add new keys to one language.
        /// </summary>
        static void O(Dictionary<string, string> d, string values) { string[] p = values.Split('|'); for (int i = 0; i + 1 < p.Length; i += 2) d[p[i]] = p[i + 1]; }
        /// <summary>
        /// Order matters here. English is built first, each other language copies it, and a
        /// translation string then overwrites the copy. Keys given to English after the copies,
        /// from open_project onward, never reach the other languages through Copy, so each later
        /// group is written to every language with its own call.
        /// </summary>
        static Dictionary<string, Dictionary<string, string>> Build() {
            // The outer table ignores case, so "ZH-cn" and "zh-CN" reach the same language in both
            // Use and T.
            var r = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            // The base English set; its keys are what Copy hands to each language. Because E uses
            // the default comparer, English lookups in T must match these keys exactly, including
            // case.
            r["en"] = E("app|WelsaTec OCR|tagline|Turn scans into verified, reusable text.|privacy|Private by default — recognition stays on this computer and originals are never overwritten.|add|Add files|paste|Paste image|recognize|Recognize all|cancel|Cancel|clear|Clear|language|Interface language|ocr_language|Recognition language|pages|Pages|preview|Original and word positions|text|Recognized text|search|Find|replace|Replace with|replace_all|Replace all|copy_page|Copy page|copy_all|Copy all|restore|Restore OCR text|export|Export|show_boxes|Show word boxes|drop|Drop images or scanned PDFs here|waiting|Waiting|recognizing|Recognizing…|done|Recognized|failed|Failed|no_page|Select a page to review.|local_only|Uses installed Windows language packs. No cloud or account.|engine_missing|No Windows OCR language is installed.|install_hint|Install the Windows language pack with Basic typing and OCR, then restart the app.|remove|Remove page|up|Move up|down|Move down|words|words|angle|text angle|save|Save output|all_files|Images and scanned PDFs|ready|Ready|edited|Edited|format|Output format|status|Status|open_folder|Open output folder|current_page|Current page|entire_document|Entire document|match_case|Match case|whole_word|Whole words|find_prev|Previous|find_next|Next|replace_current|Replace current|replace_document|Replace document|results_count|results|undo_document|Undo document|auto_enhance|Auto enhance|deskew|Straighten|crop_white|Crop white margins|grayscale|Grayscale");
            // Copy first, then translate. A key this string leaves out still returns the English
            // text held in the copy, without needing T's fallback to English.
            r["zh-CN"] = Copy(r["en"]); O(r["zh-CN"], "tagline|把扫描件变成经过核对、可重复使用的文字。|privacy|默认保护隐私——识别仅在本机进行，绝不覆盖原文件。|add|添加文件|paste|粘贴图片|recognize|全部识别|cancel|取消|clear|清空|language|界面语言|ocr_language|识别语言|pages|页面|preview|原图与词语位置|text|识别文字|search|查找|replace|替换为|replace_all|全部替换|copy_page|复制本页|copy_all|复制全部|restore|恢复识别原文|export|导出|show_boxes|显示词语框|drop|将图片或扫描版 PDF 拖放到这里|waiting|等待识别|recognizing|正在识别…|done|已识别|failed|失败|no_page|请选择一个页面进行核对。|local_only|使用已安装的 Windows 语言包，无需云端或账户。|engine_missing|尚未安装可用的 Windows OCR 语言。|install_hint|请在 Windows 语言设置中安装语言包的“基本键入”和 OCR，然后重启本程序。|remove|移除页面|up|上移|down|下移|words|个词|angle|文字角度|save|保存输出|all_files|图片与扫描版 PDF|ready|就绪|edited|已编辑|format|输出格式|status|状态|open_folder|打开输出文件夹|current_page|当前页|entire_document|整个文档|match_case|区分大小写|whole_word|全字匹配|find_prev|上一个|find_next|下一个|replace_current|替换当前|replace_document|替换整个文档|results_count|个结果|undo_document|撤销文档替换");
            // The Traditional Chinese table, which Initialize selects for any "zh" name containing
            // TW or HK, is a separate copy of English, so changes to the Simplified strings never
            // carry over to it.
            r["zh-TW"] = Copy(r["en"]); O(r["zh-TW"], "tagline|將掃描檔轉成經過校對、可重複使用的文字。|privacy|預設保護隱私——辨識僅在本機進行，絕不覆寫原始檔案。|add|加入檔案|paste|貼上圖片|recognize|全部辨識|cancel|取消|clear|清除|language|介面語言|ocr_language|辨識語言|pages|頁面|preview|原圖與詞語位置|text|辨識文字|search|尋找|replace|取代為|replace_all|全部取代|copy_page|複製本頁|copy_all|複製全部|restore|還原辨識原文|export|匯出|show_boxes|顯示詞語框|drop|將圖片或掃描 PDF 拖放到這裡|waiting|等待辨識|recognizing|正在辨識…|done|已辨識|failed|失敗|no_page|請選擇頁面進行校對。|local_only|使用已安裝的 Windows 語言套件，不需雲端或帳戶。|engine_missing|尚未安裝可用的 Windows OCR 語言。|install_hint|請在 Windows 語言設定中安裝語言套件的基本輸入與 OCR，然後重新啟動本程式。|remove|移除頁面|up|上移|down|下移|words|個詞|angle|文字角度|save|儲存輸出|all_files|圖片與掃描 PDF|ready|就緒|edited|已編輯|format|輸出格式|status|狀態|open_folder|開啟輸出資料夾|current_page|目前頁面|entire_document|整份文件|match_case|區分大小寫|whole_word|全字匹配|find_prev|上一個|find_next|下一個|replace_current|取代目前項目|replace_document|取代整份文件|results_count|個結果|undo_document|復原文件取代");
            // The remaining tables follow the same copy-then-overwrite pattern, each in its own
            // dictionary, so a value set for one language never changes another.
            r["es"] = Copy(r["en"]); O(r["es"], "tagline|Convierte documentos escaneados en texto verificado y reutilizable.|privacy|Privado de forma predeterminada: el reconocimiento es local y nunca sobrescribe los originales.|add|Añadir archivos|paste|Pegar imagen|recognize|Reconocer todo|cancel|Cancelar|clear|Vaciar|language|Idioma de la interfaz|ocr_language|Idioma de reconocimiento|pages|Páginas|preview|Original y posiciones de palabras|text|Texto reconocido|search|Buscar|replace|Reemplazar por|replace_all|Reemplazar todo|copy_page|Copiar página|copy_all|Copiar todo|restore|Restaurar texto OCR|export|Exportar|show_boxes|Mostrar cuadros de palabras|drop|Suelta aquí imágenes o PDF escaneados|waiting|En espera|recognizing|Reconociendo…|done|Reconocido|failed|Error|no_page|Selecciona una página para revisar.|local_only|Usa los paquetes de idioma de Windows instalados. Sin nube ni cuenta.|engine_missing|No hay ningún idioma OCR de Windows instalado.|install_hint|Instala el paquete de idioma de Windows con escritura básica y OCR y reinicia la aplicación.|remove|Quitar página|up|Subir|down|Bajar|words|palabras|angle|ángulo del texto|save|Guardar salida|all_files|Imágenes y PDF escaneados|ready|Listo|edited|Editado|format|Formato de salida|status|Estado|open_folder|Abrir carpeta de salida|current_page|Página actual|entire_document|Documento completo|match_case|Distinguir mayúsculas|whole_word|Palabras completas|find_prev|Anterior|find_next|Siguiente|replace_current|Reemplazar actual|replace_document|Reemplazar documento|results_count|resultados|undo_document|Deshacer reemplazo");
            r["fr"] = Copy(r["en"]); O(r["fr"], "tagline|Transformez les scans en texte vérifié et réutilisable.|privacy|Confidentiel par défaut : reconnaissance locale et originaux jamais écrasés.|add|Ajouter des fichiers|paste|Coller une image|recognize|Tout reconnaître|cancel|Annuler|clear|Vider|language|Langue de l’interface|ocr_language|Langue de reconnaissance|pages|Pages|preview|Original et positions des mots|text|Texte reconnu|search|Rechercher|replace|Remplacer par|replace_all|Tout remplacer|copy_page|Copier la page|copy_all|Tout copier|restore|Rétablir le texte OCR|export|Exporter|show_boxes|Afficher les cadres des mots|drop|Déposez ici des images ou PDF numérisés|waiting|En attente|recognizing|Reconnaissance…|done|Reconnu|failed|Échec|no_page|Sélectionnez une page à vérifier.|local_only|Utilise les langues Windows installées. Sans cloud ni compte.|engine_missing|Aucune langue OCR Windows n’est installée.|install_hint|Installez le module linguistique Windows avec saisie de base et OCR, puis redémarrez.|remove|Retirer la page|up|Monter|down|Descendre|words|mots|angle|angle du texte|save|Enregistrer la sortie|all_files|Images et PDF numérisés|ready|Prêt|edited|Modifié|format|Format de sortie|status|État|open_folder|Ouvrir le dossier de sortie|current_page|Page actuelle|entire_document|Document entier|match_case|Respecter la casse|whole_word|Mots entiers|find_prev|Précédent|find_next|Suivant|replace_current|Remplacer l’occurrence|replace_document|Remplacer le document|results_count|résultats|undo_document|Annuler le remplacement");
            r["de"] = Copy(r["en"]); O(r["de"], "tagline|Scans in geprüften, wiederverwendbaren Text verwandeln.|privacy|Standardmäßig privat: Erkennung lokal, Originale werden nie überschrieben.|add|Dateien hinzufügen|paste|Bild einfügen|recognize|Alle erkennen|cancel|Abbrechen|clear|Leeren|language|Oberflächensprache|ocr_language|Erkennungssprache|pages|Seiten|preview|Original und Wortpositionen|text|Erkannter Text|search|Suchen|replace|Ersetzen durch|replace_all|Alle ersetzen|copy_page|Seite kopieren|copy_all|Alles kopieren|restore|OCR-Text wiederherstellen|export|Exportieren|show_boxes|Wortrahmen anzeigen|drop|Bilder oder gescannte PDFs hier ablegen|waiting|Wartet|recognizing|Erkennung läuft…|done|Erkannt|failed|Fehlgeschlagen|no_page|Wählen Sie eine Seite zur Prüfung.|local_only|Verwendet installierte Windows-Sprachpakete. Keine Cloud, kein Konto.|engine_missing|Keine Windows-OCR-Sprache installiert.|install_hint|Installieren Sie das Windows-Sprachpaket mit Basiseingabe und OCR und starten Sie neu.|remove|Seite entfernen|up|Nach oben|down|Nach unten|words|Wörter|angle|Textwinkel|save|Ausgabe speichern|all_files|Bilder und gescannte PDFs|ready|Bereit|edited|Bearbeitet|format|Ausgabeformat|status|Status|open_folder|Ausgabeordner öffnen|current_page|Aktuelle Seite|entire_document|Gesamtes Dokument|match_case|Groß-/Kleinschreibung|whole_word|Ganze Wörter|find_prev|Zurück|find_next|Weiter|replace_current|Treffer ersetzen|replace_document|Dokument ersetzen|results_count|Treffer|undo_document|Dokumentänderung rückgängig");
            r["ja"] = Copy(r["en"]); O(r["ja"], "tagline|スキャンを確認済みの再利用できるテキストに変換します。|privacy|初期設定でプライバシーを保護。認識はローカルで行い、元のファイルを上書きしません。|add|ファイルを追加|paste|画像を貼り付け|recognize|すべて認識|cancel|キャンセル|clear|クリア|language|表示言語|ocr_language|認識言語|pages|ページ|preview|原稿と単語の位置|text|認識テキスト|search|検索|replace|置換後の文字列|replace_all|すべて置換|copy_page|ページをコピー|copy_all|すべてコピー|restore|OCR テキストに戻す|export|書き出し|show_boxes|単語枠を表示|drop|画像またはスキャン PDF をここにドロップ|waiting|待機中|recognizing|認識中…|done|認識済み|failed|失敗|no_page|確認するページを選択してください。|local_only|インストール済みの Windows 言語パックを使用します。クラウドもアカウントも不要です。|engine_missing|Windows OCR 言語がインストールされていません。|install_hint|Windows の言語設定で基本入力と OCR を追加し、アプリを再起動してください。|remove|ページを削除|up|上へ|down|下へ|words|語|angle|文字の角度|save|出力を保存|all_files|画像とスキャン PDF|ready|準備完了|edited|編集済み|format|出力形式|status|状態|open_folder|出力フォルダーを開く|current_page|現在のページ|entire_document|文書全体|match_case|大文字と小文字を区別|whole_word|単語単位|find_prev|前へ|find_next|次へ|replace_current|現在を置換|replace_document|文書全体を置換|results_count|件|undo_document|文書の置換を元に戻す");
            r["ko"] = Copy(r["en"]); O(r["ko"], "tagline|스캔 문서를 검토 가능한 재사용 텍스트로 변환합니다.|privacy|기본적으로 개인정보를 보호합니다. 인식은 이 컴퓨터에서만 처리되고 원본을 덮어쓰지 않습니다.|add|파일 추가|paste|이미지 붙여넣기|recognize|모두 인식|cancel|취소|clear|지우기|language|인터페이스 언어|ocr_language|인식 언어|pages|페이지|preview|원본과 단어 위치|text|인식된 텍스트|search|찾기|replace|바꿀 내용|replace_all|모두 바꾸기|copy_page|페이지 복사|copy_all|모두 복사|restore|OCR 텍스트 복원|export|내보내기|show_boxes|단어 상자 표시|drop|이미지 또는 스캔 PDF를 여기에 놓으세요|waiting|대기 중|recognizing|인식 중…|done|인식됨|failed|실패|no_page|검토할 페이지를 선택하세요.|local_only|설치된 Windows 언어 팩을 사용합니다. 클라우드나 계정이 필요하지 않습니다.|engine_missing|설치된 Windows OCR 언어가 없습니다.|install_hint|Windows 언어 설정에서 기본 입력과 OCR을 설치한 후 앱을 다시 시작하세요.|remove|페이지 제거|up|위로|down|아래로|words|개 단어|angle|텍스트 각도|save|출력 저장|all_files|이미지 및 스캔 PDF|ready|준비됨|edited|편집됨|format|출력 형식|status|상태|open_folder|출력 폴더 열기|current_page|현재 페이지|entire_document|전체 문서|match_case|대/소문자 구분|whole_word|단어 단위|find_prev|이전|find_next|다음|replace_current|현재 항목 바꾸기|replace_document|문서 전체 바꾸기|results_count|개 결과|undo_document|문서 바꾸기 실행 취소");
            r["pt-BR"] = Copy(r["en"]); O(r["pt-BR"], "tagline|Transforme digitalizações em texto verificado e reutilizável.|privacy|Privado por padrão: reconhecimento local e originais nunca sobrescritos.|add|Adicionar arquivos|paste|Colar imagem|recognize|Reconhecer tudo|cancel|Cancelar|clear|Limpar|language|Idioma da interface|ocr_language|Idioma de reconhecimento|pages|Páginas|preview|Original e posições das palavras|text|Texto reconhecido|search|Localizar|replace|Substituir por|replace_all|Substituir tudo|copy_page|Copiar página|copy_all|Copiar tudo|restore|Restaurar texto OCR|export|Exportar|show_boxes|Mostrar caixas das palavras|drop|Solte imagens ou PDFs digitalizados aqui|waiting|Aguardando|recognizing|Reconhecendo…|done|Reconhecido|failed|Falha|no_page|Selecione uma página para revisar.|local_only|Usa pacotes de idioma do Windows instalados. Sem nuvem ou conta.|engine_missing|Nenhum idioma OCR do Windows está instalado.|install_hint|Instale o pacote de idioma do Windows com digitação básica e OCR e reinicie.|remove|Remover página|up|Mover para cima|down|Mover para baixo|words|palavras|angle|ângulo do texto|save|Salvar saída|all_files|Imagens e PDFs digitalizados|ready|Pronto|edited|Editado|format|Formato de saída|status|Estado|open_folder|Abrir pasta de saída|current_page|Página atual|entire_document|Documento inteiro|match_case|Diferenciar maiúsculas|whole_word|Palavras inteiras|find_prev|Anterior|find_next|Próximo|replace_current|Substituir atual|replace_document|Substituir documento|results_count|resultados|undo_document|Desfazer substituição");
            r["ru"] = Copy(r["en"]); O(r["ru"], "tagline|Преобразуйте сканы в проверенный текст для повторного использования.|privacy|Конфиденциальность по умолчанию: распознавание выполняется локально, оригиналы не перезаписываются.|add|Добавить файлы|paste|Вставить изображение|recognize|Распознать всё|cancel|Отмена|clear|Очистить|language|Язык интерфейса|ocr_language|Язык распознавания|pages|Страницы|preview|Оригинал и позиции слов|text|Распознанный текст|search|Найти|replace|Заменить на|replace_all|Заменить всё|copy_page|Копировать страницу|copy_all|Копировать всё|restore|Восстановить текст OCR|export|Экспорт|show_boxes|Показывать рамки слов|drop|Перетащите сюда изображения или сканы PDF|waiting|Ожидание|recognizing|Распознавание…|done|Распознано|failed|Ошибка|no_page|Выберите страницу для проверки.|local_only|Используются установленные языки Windows. Без облака и учётной записи.|engine_missing|Язык Windows OCR не установлен.|install_hint|Установите языковой пакет Windows с базовым вводом и OCR, затем перезапустите приложение.|remove|Удалить страницу|up|Выше|down|Ниже|words|слов|angle|угол текста|save|Сохранить результат|all_files|Изображения и сканы PDF|ready|Готово|edited|Изменено|format|Формат вывода|status|Состояние|open_folder|Открыть папку вывода|current_page|Текущая страница|entire_document|Весь документ|match_case|Учитывать регистр|whole_word|Слова целиком|find_prev|Назад|find_next|Далее|replace_current|Заменить текущее|replace_document|Заменить в документе|results_count|результатов|undo_document|Отменить замену");
            // These four keys came into every copy with their English values from the base set.
            // The translation strings above all stop at undo_document, so these calls are what
            // replace that English text with translations.
            O(r["zh-CN"], "auto_enhance|自动增强|deskew|自动纠偏|crop_white|裁去白边|grayscale|灰度");
            O(r["zh-TW"], "auto_enhance|自動增強|deskew|自動校正傾斜|crop_white|裁去白邊|grayscale|灰階");
            O(r["es"], "auto_enhance|Mejora automática|deskew|Enderezar|crop_white|Recortar márgenes|grayscale|Escala de grises");
            O(r["fr"], "auto_enhance|Amélioration auto|deskew|Redresser|crop_white|Rogner les marges|grayscale|Niveaux de gris");
            O(r["de"], "auto_enhance|Automatisch verbessern|deskew|Gerade richten|crop_white|Weiße Ränder entfernen|grayscale|Graustufen");
            O(r["ja"], "auto_enhance|自動補正|deskew|傾き補正|crop_white|白い余白を切り取る|grayscale|グレースケール");
            O(r["ko"], "auto_enhance|자동 향상|deskew|기울기 보정|crop_white|흰 여백 자르기|grayscale|회색조");
            O(r["pt-BR"], "auto_enhance|Melhoria automática|deskew|Endireitar|crop_white|Recortar margens|grayscale|Tons de cinza");
            O(r["ru"], "auto_enhance|Автоулучшение|deskew|Выпрямить|crop_white|Обрезать белые поля|grayscale|Оттенки серого");
            // From here on, each group adds keys to English after the copies were made, so every
            // language receives its own O call for the same keys. If a language's call lacked a
            // key, that language would get the English text only through T's fallback, not from
            // its own dictionary.
            O(r["en"], "open_project|Open project|save_project|Save project|project_saved|Project saved|project_loaded|Project restored");
            O(r["zh-CN"], "open_project|打开项目|save_project|保存项目|project_saved|项目已保存|project_loaded|项目已恢复");
            O(r["zh-TW"], "open_project|開啟專案|save_project|儲存專案|project_saved|專案已儲存|project_loaded|專案已復原");
            O(r["es"], "open_project|Abrir proyecto|save_project|Guardar proyecto|project_saved|Proyecto guardado|project_loaded|Proyecto restaurado");
            O(r["fr"], "open_project|Ouvrir le projet|save_project|Enregistrer le projet|project_saved|Projet enregistré|project_loaded|Projet restauré");
            O(r["de"], "open_project|Projekt öffnen|save_project|Projekt speichern|project_saved|Projekt gespeichert|project_loaded|Projekt wiederhergestellt");
            O(r["ja"], "open_project|プロジェクトを開く|save_project|プロジェクトを保存|project_saved|プロジェクトを保存しました|project_loaded|プロジェクトを復元しました");
            O(r["ko"], "open_project|프로젝트 열기|save_project|프로젝트 저장|project_saved|프로젝트 저장됨|project_loaded|프로젝트 복원됨");
            O(r["pt-BR"], "open_project|Abrir projeto|save_project|Salvar projeto|project_saved|Projeto salvo|project_loaded|Projeto restaurado");
            O(r["ru"], "open_project|Открыть проект|save_project|Сохранить проект|project_saved|Проект сохранён|project_loaded|Проект восстановлен");
            // Ten calls, one per language, in the same order as Codes, adding review_suspect and
            // suspect_words. Each call touches only the keys it names.
            O(r["en"], "review_suspect|Review suspect|suspect_words|suspect words");
            O(r["zh-CN"], "review_suspect|复核可疑词|suspect_words|个可疑词");
            O(r["zh-TW"], "review_suspect|檢查可疑詞|suspect_words|個可疑詞");
            O(r["es"], "review_suspect|Revisar dudosas|suspect_words|palabras dudosas");
            O(r["fr"], "review_suspect|Vérifier les suspects|suspect_words|mots suspects");
            O(r["de"], "review_suspect|Verdächtige prüfen|suspect_words|verdächtige Wörter");
            O(r["ja"], "review_suspect|疑わしい語を確認|suspect_words|件の疑わしい語");
            O(r["ko"], "review_suspect|의심 단어 검토|suspect_words|개 의심 단어");
            O(r["pt-BR"], "review_suspect|Revisar suspeitas|suspect_words|palavras suspeitas");
            O(r["ru"], "review_suspect|Проверить сомнительные|suspect_words|сомнительных слов");
            // Adds black_white, denoise and options to every language. Existing keys outside this
            // group keep their earlier values, because O writes only the pairs in its string.
            O(r["en"], "black_white|Black and white|denoise|Remove speckles|options|OCR controls");
            O(r["zh-CN"], "black_white|黑白二值化|denoise|去除斑点|options|OCR 控件");
            O(r["zh-TW"], "black_white|黑白二值化|denoise|去除斑點|options|OCR 控制項");
            O(r["es"], "black_white|Blanco y negro|denoise|Eliminar motas|options|Controles de OCR");
            O(r["fr"], "black_white|Noir et blanc|denoise|Supprimer les taches|options|Commandes OCR");
            O(r["de"], "black_white|Schwarzweiß|denoise|Flecken entfernen|options|OCR-Steuerelemente");
            O(r["ja"], "black_white|白黒二値化|denoise|ノイズ除去|options|OCR コントロール");
            O(r["ko"], "black_white|흑백 이진화|denoise|얼룩 제거|options|OCR 컨트롤");
            O(r["pt-BR"], "black_white|Preto e branco|denoise|Remover manchas|options|Controles de OCR");
            O(r["ru"], "black_white|Чёрно-белое|denoise|Удалить пятна|options|Элементы OCR");
            // A single key, page_range, is added per language. A string holding one pair still
            // parses, since the loop needs only two items to write an entry.
            O(r["en"], "page_range|Page range");
            O(r["zh-CN"], "page_range|页码范围");
            O(r["zh-TW"], "page_range|頁碼範圍");
            O(r["es"], "page_range|Rango de páginas");
            O(r["fr"], "page_range|Plage de pages");
            O(r["de"], "page_range|Seitenbereich");
            O(r["ja"], "page_range|ページ範囲");
            O(r["ko"], "page_range|페이지 범위");
            O(r["pt-BR"], "page_range|Intervalo de páginas");
            O(r["ru"], "page_range|Диапазон страниц");
            // Dictionary-related strings. The select_word value is a full sentence, since values
            // may hold spaces and punctuation freely; '|' is the only character they cannot
            // contain.
            O(r["en"], "add_dictionary|Add selected word|import_dictionary|Import dictionary|dictionary_saved|Dictionary saved|select_word|Select a word in the preview first.");
            O(r["zh-CN"], "add_dictionary|添加所选词|import_dictionary|导入词典|dictionary_saved|词典已保存|select_word|请先在预览中选择一个词。");
            O(r["zh-TW"], "add_dictionary|加入所選詞|import_dictionary|匯入字典|dictionary_saved|字典已儲存|select_word|請先在預覽中選擇一個詞。");
            O(r["es"], "add_dictionary|Añadir palabra|import_dictionary|Importar diccionario|dictionary_saved|Diccionario guardado|select_word|Seleccione primero una palabra.");
            O(r["fr"], "add_dictionary|Ajouter le mot|import_dictionary|Importer le dictionnaire|dictionary_saved|Dictionnaire enregistré|select_word|Sélectionnez d’abord un mot.");
            O(r["de"], "add_dictionary|Wort hinzufügen|import_dictionary|Wörterbuch importieren|dictionary_saved|Wörterbuch gespeichert|select_word|Wählen Sie zuerst ein Wort aus.");
            O(r["ja"], "add_dictionary|選択語を追加|import_dictionary|辞書を読み込む|dictionary_saved|辞書を保存しました|select_word|先にプレビューで単語を選択してください。");
            O(r["ko"], "add_dictionary|선택 단어 추가|import_dictionary|사전 가져오기|dictionary_saved|사전 저장됨|select_word|먼저 미리 보기에서 단어를 선택하세요.");
            O(r["pt-BR"], "add_dictionary|Adicionar palavra|import_dictionary|Importar dicionário|dictionary_saved|Dicionário salvo|select_word|Selecione primeiro uma palavra.");
            O(r["ru"], "add_dictionary|Добавить слово|import_dictionary|Импорт словаря|dictionary_saved|Словарь сохранён|select_word|Сначала выберите слово в просмотре.");
            // The scan, rotate_left and rotate_right pairs are applied left to right within each
            // string. The same three keys are written for all ten languages.
            O(r["en"], "scan|Scan from WIA|rotate_left|Rotate left|rotate_right|Rotate right");
            O(r["zh-CN"], "scan|从扫描仪获取|rotate_left|向左旋转|rotate_right|向右旋转");
            O(r["zh-TW"], "scan|從掃描器擷取|rotate_left|向左旋轉|rotate_right|向右旋轉");
            O(r["es"], "scan|Escanear con WIA|rotate_left|Girar a la izquierda|rotate_right|Girar a la derecha");
            O(r["fr"], "scan|Numériser via WIA|rotate_left|Pivoter à gauche|rotate_right|Pivoter à droite");
            O(r["de"], "scan|Über WIA scannen|rotate_left|Nach links drehen|rotate_right|Nach rechts drehen");
            O(r["ja"], "scan|WIA からスキャン|rotate_left|左に回転|rotate_right|右に回転");
            O(r["ko"], "scan|WIA에서 스캔|rotate_left|왼쪽으로 회전|rotate_right|오른쪽으로 회전");
            O(r["pt-BR"], "scan|Digitalizar via WIA|rotate_left|Girar à esquerda|rotate_right|Girar à direita");
            O(r["ru"], "scan|Сканировать через WIA|rotate_left|Повернуть влево|rotate_right|Повернуть вправо");
            // Layout-editing strings. This group adds move_up and move_down beside the older up
            // and down keys; they are separate entries, so changing the text of one leaves the
            // other unchanged.
            O(r["en"], "edit_layout|Edit layout|layout_help|Edit each region's type, boundary and reading order. Changes are stored in the project and used by every structured export.|layout_regions|Document layout regions|move_up|Move up|move_down|Move down|add_region|Add region|remove_region|Remove region|detect_layout|Detect again|save_layout|Save layout|layout_invalid|Every region must have a positive size and remain inside the page.|layout_saved|Layout saved|low_confidence|low confidence|confidence|Confidence");
            O(r["zh-CN"], "edit_layout|编辑版面|layout_help|可修改每个区域的类型、边界和阅读顺序；修改会保存在项目中并用于所有结构化导出。|layout_regions|文档版面区域|move_up|上移|move_down|下移|add_region|添加区域|remove_region|删除区域|detect_layout|重新检测|save_layout|保存版面|layout_invalid|每个区域必须具有有效尺寸并位于页面范围内。|layout_saved|版面已保存|low_confidence|个低置信词|confidence|置信度");
            O(r["zh-TW"], "edit_layout|編輯版面|layout_help|可修改每個區域的類型、邊界與閱讀順序；變更會儲存在專案中並用於所有結構化匯出。|layout_regions|文件版面區域|move_up|上移|move_down|下移|add_region|新增區域|remove_region|移除區域|detect_layout|重新偵測|save_layout|儲存版面|layout_invalid|每個區域必須有有效尺寸並位於頁面範圍內。|layout_saved|版面已儲存|low_confidence|個低信心詞|confidence|信心值");
            O(r["es"], "edit_layout|Editar diseño|layout_help|Edite el tipo, los límites y el orden de lectura de cada región. Los cambios se guardan en el proyecto y en todas las exportaciones estructuradas.|layout_regions|Regiones del documento|move_up|Subir|move_down|Bajar|add_region|Añadir región|remove_region|Quitar región|detect_layout|Detectar de nuevo|save_layout|Guardar diseño|layout_invalid|Cada región debe tener un tamaño válido y permanecer dentro de la página.|layout_saved|Diseño guardado|low_confidence|baja confianza|confidence|Confianza");
            O(r["fr"], "edit_layout|Modifier la mise en page|layout_help|Modifiez le type, les limites et l’ordre de lecture de chaque zone. Les changements sont conservés dans le projet et les exports structurés.|layout_regions|Zones du document|move_up|Monter|move_down|Descendre|add_region|Ajouter une zone|remove_region|Supprimer la zone|detect_layout|Détecter à nouveau|save_layout|Enregistrer la mise en page|layout_invalid|Chaque zone doit avoir une taille valide et rester dans la page.|layout_saved|Mise en page enregistrée|low_confidence|faible confiance|confidence|Confiance");
            O(r["de"], "edit_layout|Layout bearbeiten|layout_help|Typ, Grenzen und Lesereihenfolge jeder Region bearbeiten. Änderungen werden im Projekt und allen strukturierten Exporten gespeichert.|layout_regions|Dokumentregionen|move_up|Nach oben|move_down|Nach unten|add_region|Region hinzufügen|remove_region|Region entfernen|detect_layout|Neu erkennen|save_layout|Layout speichern|layout_invalid|Jede Region muss eine gültige Größe haben und innerhalb der Seite liegen.|layout_saved|Layout gespeichert|low_confidence|niedrige Sicherheit|confidence|Sicherheit");
            O(r["ja"], "edit_layout|レイアウト編集|layout_help|各領域の種類、境界、読み順を編集します。変更はプロジェクトとすべての構造化出力に保存されます。|layout_regions|文書レイアウト領域|move_up|上へ|move_down|下へ|add_region|領域を追加|remove_region|領域を削除|detect_layout|再検出|save_layout|レイアウトを保存|layout_invalid|各領域は有効な大きさでページ内に収めてください。|layout_saved|レイアウトを保存しました|low_confidence|低信頼|confidence|信頼度");
            O(r["ko"], "edit_layout|레이아웃 편집|layout_help|각 영역의 유형, 경계와 읽기 순서를 편집합니다. 변경 내용은 프로젝트와 모든 구조화 내보내기에 저장됩니다.|layout_regions|문서 레이아웃 영역|move_up|위로|move_down|아래로|add_region|영역 추가|remove_region|영역 제거|detect_layout|다시 감지|save_layout|레이아웃 저장|layout_invalid|모든 영역은 유효한 크기로 페이지 안에 있어야 합니다.|layout_saved|레이아웃 저장됨|low_confidence|낮은 신뢰도|confidence|신뢰도");
            O(r["pt-BR"], "edit_layout|Editar layout|layout_help|Edite o tipo, os limites e a ordem de leitura de cada região. As alterações são salvas no projeto e em todas as exportações estruturadas.|layout_regions|Regiões do documento|move_up|Mover para cima|move_down|Mover para baixo|add_region|Adicionar região|remove_region|Remover região|detect_layout|Detectar novamente|save_layout|Salvar layout|layout_invalid|Cada região deve ter tamanho válido e ficar dentro da página.|layout_saved|Layout salvo|low_confidence|baixa confiança|confidence|Confiança");
            O(r["ru"], "edit_layout|Правка макета|layout_help|Изменяйте тип, границы и порядок чтения областей. Изменения сохраняются в проекте и всех структурированных форматах.|layout_regions|Области документа|move_up|Выше|move_down|Ниже|add_region|Добавить область|remove_region|Удалить область|detect_layout|Распознать заново|save_layout|Сохранить макет|layout_invalid|Каждая область должна иметь допустимый размер и находиться внутри страницы.|layout_saved|Макет сохранён|low_confidence|низкая уверенность|confidence|Уверенность");
            // Image-cleanup and preview labels. The order between languages does not matter,
            // because each call writes a different dictionary; only English-before-copy ordering
            // affects results.
            O(r["en"], "perspective|Correct perspective|target_dpi|Target DPI|quality|Quality|preview_cleanup|Compare before / after|reset_cleanup|Reset cleanup|cleanup_reset|Cleanup options reset|preview_summary|Dimensions and estimated compression|before|Before|after|After|close|Close");
            O(r["zh-CN"], "perspective|透视校正|target_dpi|目标 DPI|quality|质量|preview_cleanup|处理前后对比|reset_cleanup|重置处理|cleanup_reset|处理选项已重置|preview_summary|尺寸与压缩估算|before|处理前|after|处理后|close|关闭");
            O(r["zh-TW"], "perspective|透視校正|target_dpi|目標 DPI|quality|品質|preview_cleanup|處理前後比較|reset_cleanup|重設處理|cleanup_reset|處理選項已重設|preview_summary|尺寸與壓縮估算|before|處理前|after|處理後|close|關閉");
            O(r["es"], "perspective|Corregir perspectiva|target_dpi|DPI de destino|quality|Calidad|preview_cleanup|Comparar antes y después|reset_cleanup|Restablecer limpieza|cleanup_reset|Opciones restablecidas|preview_summary|Dimensiones y compresión estimada|before|Antes|after|Después|close|Cerrar");
            O(r["fr"], "perspective|Corriger la perspective|target_dpi|DPI cible|quality|Qualité|preview_cleanup|Comparer avant / après|reset_cleanup|Réinitialiser|cleanup_reset|Options réinitialisées|preview_summary|Dimensions et compression estimée|before|Avant|after|Après|close|Fermer");
            O(r["de"], "perspective|Perspektive korrigieren|target_dpi|Ziel-DPI|quality|Qualität|preview_cleanup|Vorher / Nachher|reset_cleanup|Bereinigung zurücksetzen|cleanup_reset|Optionen zurückgesetzt|preview_summary|Abmessungen und geschätzte Komprimierung|before|Vorher|after|Nachher|close|Schließen");
            O(r["ja"], "perspective|台形補正|target_dpi|出力 DPI|quality|品質|preview_cleanup|処理前後を比較|reset_cleanup|補正をリセット|cleanup_reset|補正オプションをリセットしました|preview_summary|寸法と圧縮サイズの見積り|before|処理前|after|処理後|close|閉じる");
            O(r["ko"], "perspective|원근 보정|target_dpi|대상 DPI|quality|품질|preview_cleanup|처리 전후 비교|reset_cleanup|보정 초기화|cleanup_reset|보정 옵션 초기화됨|preview_summary|크기 및 예상 압축|before|처리 전|after|처리 후|close|닫기");
            O(r["pt-BR"], "perspective|Corrigir perspectiva|target_dpi|DPI de destino|quality|Qualidade|preview_cleanup|Comparar antes / depois|reset_cleanup|Redefinir limpeza|cleanup_reset|Opções redefinidas|preview_summary|Dimensões e compressão estimada|before|Antes|after|Depois|close|Fechar");
            O(r["ru"], "perspective|Исправить перспективу|target_dpi|Целевой DPI|quality|Качество|preview_cleanup|Сравнить до / после|reset_cleanup|Сбросить обработку|cleanup_reset|Параметры сброшены|preview_summary|Размеры и оценка сжатия|before|До|after|После|close|Закрыть");
            // The last group: messages for when Windows Image Acquisition is unavailable, has no
            // connected device, or was cancelled, again written once per language.
            O(r["en"], "wia_unavailable|Windows Image Acquisition is not available.|wia_no_device|No WIA scanner is connected. Connect a scanner or add image files instead.|wia_cancelled|Scanning was cancelled.");
            O(r["zh-CN"], "wia_unavailable|Windows 图像获取不可用。|wia_no_device|未连接 WIA 扫描仪。请连接扫描仪，或改为添加图片文件。|wia_cancelled|扫描已取消。");
            O(r["zh-TW"], "wia_unavailable|Windows 影像擷取不可用。|wia_no_device|未連接 WIA 掃描器。請連接掃描器，或改為加入圖片檔案。|wia_cancelled|掃描已取消。");
            O(r["es"], "wia_unavailable|Adquisición de imágenes de Windows no está disponible.|wia_no_device|No hay escáner WIA conectado. Conecte uno o añada imágenes.|wia_cancelled|Escaneo cancelado.");
            O(r["fr"], "wia_unavailable|L’acquisition d’images Windows est indisponible.|wia_no_device|Aucun scanner WIA connecté. Connectez-en un ou ajoutez des images.|wia_cancelled|Numérisation annulée.");
            O(r["de"], "wia_unavailable|Windows-Bilderfassung ist nicht verfügbar.|wia_no_device|Kein WIA-Scanner verbunden. Scanner anschließen oder Bilder hinzufügen.|wia_cancelled|Scan abgebrochen.");
            O(r["ja"], "wia_unavailable|Windows Image Acquisition を利用できません。|wia_no_device|WIA スキャナーが接続されていません。接続するか画像を追加してください。|wia_cancelled|スキャンをキャンセルしました。");
            O(r["ko"], "wia_unavailable|Windows 이미지 획득을 사용할 수 없습니다.|wia_no_device|연결된 WIA 스캐너가 없습니다. 스캐너를 연결하거나 이미지를 추가하세요.|wia_cancelled|스캔이 취소되었습니다.");
            O(r["pt-BR"], "wia_unavailable|A Aquisição de Imagens do Windows não está disponível.|wia_no_device|Nenhum scanner WIA conectado. Conecte um scanner ou adicione imagens.|wia_cancelled|Digitalização cancelada.");
            O(r["ru"], "wia_unavailable|Служба получения изображений Windows недоступна.|wia_no_device|Сканер WIA не подключён. Подключите его или добавьте изображения.|wia_cancelled|Сканирование отменено.");
            // The finished table is returned once and stored in all. Nothing in this class writes
            // to it afterwards, so lookups only read it.
            return r;
        }
        /// <summary>
        /// Supported codes, in a fixed order. Initialize's loop takes the first match, so this
        /// order decides between entries that share a prefix, which is why Chinese is resolved
        /// before the loop. Every code here is also a key that Build fills.
        /// </summary>
        public static readonly string[] Codes = new[] { "en", "zh-CN", "zh-TW", "es", "fr", "de", "ja", "ko", "pt-BR", "ru" };
        /// <summary>
        /// Display names listed in the same order as Codes, ten of each, so the name at an index
        /// belongs to the code at that index. Nothing in this class reads it.
        /// </summary>
        public static readonly string[] Names = new[] { "English", "简体中文", "繁體中文", "Español", "Français", "Deutsch", "日本語", "한국어", "Português (Brasil)", "Русский" };
        /// <summary>
        /// Filled by Build during static initialization, after Codes and Names, because static
        /// field initializers run in source order. Language has no initializer, which is why T
        /// substitutes "en" for a null value.
        /// </summary>
        static readonly Dictionary<string, Dictionary<string, string>> all = Build();
    }
}
