# WelsaTec OCR engine script for Windows PowerShell 5.1 on Windows 10/11.
# Recognizes text with the Windows OCR engine (Windows.Media.Ocr) and renders PDF pages with
# Windows.Data.Pdf. OcrEngineBroker runs it once per recognition pass:
#   -ListLanguages                 writes the installed recognizer languages as JSON {tag, name}
#   -InputPath P -OutputJson O -CacheFolder C -Language TAG -Pages SEL
#                                  recognizes an image, or the selected pages of a PDF, and writes
#                                  one object per page to O as a JSON array.
# Failures are written to stderr with a non-zero exit code; stdout stays small because the broker
# reads it only after the process has exited.
param(
    [switch]$ListLanguages,
    [string]$InputPath,
    [string]$OutputJson,
    [string]$CacheFolder,
    [string]$Language,
    [string]$Pages = 'all'
)

$ErrorActionPreference = 'Stop'
[Console]::OutputEncoding = New-Object System.Text.UTF8Encoding $false

Add-Type -AssemblyName System.Runtime.WindowsRuntime
$null = [Windows.Media.Ocr.OcrEngine, Windows.Foundation, ContentType = WindowsRuntime]
$null = [Windows.Globalization.Language, Windows.Foundation, ContentType = WindowsRuntime]
$null = [Windows.Graphics.Imaging.BitmapDecoder, Windows.Foundation, ContentType = WindowsRuntime]
$null = [Windows.Storage.StorageFile, Windows.Storage, ContentType = WindowsRuntime]
$null = [Windows.Storage.Streams.InMemoryRandomAccessStream, Windows.Storage.Streams, ContentType = WindowsRuntime]
$null = [Windows.Data.Pdf.PdfDocument, Windows.Data.Pdf, ContentType = WindowsRuntime]

# WinRT calls are asynchronous; these turn an IAsyncOperation or IAsyncAction into a .NET task and
# wait for it.
$asTaskMethods = [System.WindowsRuntimeSystemExtensions].GetMethods() | Where-Object { $_.Name -eq 'AsTask' -and $_.GetParameters().Count -eq 1 }
$asTaskOperation = $asTaskMethods | Where-Object { $_.GetParameters()[0].ParameterType.Name -eq 'IAsyncOperation`1' } | Select-Object -First 1
$asTaskAction = $asTaskMethods | Where-Object { $_.GetParameters()[0].ParameterType.Name -eq 'IAsyncAction' } | Select-Object -First 1

function Wait-Operation($operation, [Type]$resultType) {
    $task = $asTaskOperation.MakeGenericMethod($resultType).Invoke($null, @($operation))
    $null = $task.Wait(-1)
    return $task.Result
}

function Wait-Action($action) {
    $task = $asTaskAction.Invoke($null, @($action))
    $null = $task.Wait(-1)
}

# The same rules as PageSelection.Select: all, single pages and ranges with open ends; numbers past
# the end are dropped; a selection that hits no page is an error.
function Select-Pages([string]$expression, [int]$total) {
    if ($total -lt 1) { return @() }
    $value = if ($expression) { $expression.Trim() } else { '' }
    if ($value.Length -eq 0 -or $value -ieq 'all') { return @(1..$total) }
    $invalid = 'OCR-E104: Use page numbers and ranges such as 1-3,5,8- or all.'
    $selected = New-Object 'System.Collections.Generic.SortedSet[int]'
    foreach ($part in $value.Replace([char]0x2013, '-').Replace([char]0x2014, '-').Split(',')) {
        $item = $part.Trim()
        if ($item -notmatch '^(\d*)\s*(-?)\s*(\d*)$' -or $item.Length -eq 0) { throw $invalid }
        $left = $Matches[1]; $dash = $Matches[2]; $right = $Matches[3]
        if (-not $dash) {
            if ($right) { throw $invalid }
            $number = [int]$left
            if ($number -lt 1) { throw $invalid }
            if ($number -le $total) { $null = $selected.Add($number) }
            continue
        }
        if (-not $left -and -not $right) { throw $invalid }
        $start = if ($left) { [int]$left } else { 1 }
        $end = if ($right) { [int]$right } else { $total }
        if ($start -lt 1 -or $end -lt 1 -or $start -gt $end) { throw $invalid }
        for ($n = $start; $n -le [Math]::Min($total, $end); $n++) { $null = $selected.Add($n) }
    }
    if ($selected.Count -eq 0) { throw 'OCR-E104: The page range does not select a page in this document.' }
    return @($selected)
}

function Get-Engine([string]$tag) {
    $wanted = $tag.ToLowerInvariant()
    foreach ($installed in [Windows.Media.Ocr.OcrEngine]::AvailableRecognizerLanguages) {
        if ($installed.LanguageTag.ToLowerInvariant() -eq $wanted) {
            return [Windows.Media.Ocr.OcrEngine]::TryCreateFromLanguage($installed)
        }
    }
    throw "The OCR language '$tag' is not installed."
}

# Recognizes one image file and returns the page object the broker reads as OcrResultData.
function Read-Page($engine, [string]$imagePath, [int]$page, [double]$widthPoints, [double]$heightPoints) {
    $result = [ordered]@{
        Page = $page; SourcePath = $InputPath; ImagePath = $imagePath; Width = 0; Height = 0
        PageWidthPoints = $widthPoints; PageHeightPoints = $heightPoints; Text = ''; Angle = $null
        Words = @(); Error = $null
    }
    try {
        $file = Wait-Operation ([Windows.Storage.StorageFile]::GetFileFromPathAsync($imagePath)) ([Windows.Storage.StorageFile])
        $stream = Wait-Operation ($file.OpenAsync([Windows.Storage.FileAccessMode]::Read)) ([Windows.Storage.Streams.IRandomAccessStream])
        try {
            $decoder = Wait-Operation ([Windows.Graphics.Imaging.BitmapDecoder]::CreateAsync($stream)) ([Windows.Graphics.Imaging.BitmapDecoder])
            $bitmap = Wait-Operation ($decoder.GetSoftwareBitmapAsync([Windows.Graphics.Imaging.BitmapPixelFormat]::Bgra8, [Windows.Graphics.Imaging.BitmapAlphaMode]::Premultiplied)) ([Windows.Graphics.Imaging.SoftwareBitmap])
            $result.Width = $bitmap.PixelWidth
            $result.Height = $bitmap.PixelHeight
            $ocr = Wait-Operation ($engine.RecognizeAsync($bitmap)) ([Windows.Media.Ocr.OcrResult])
        } finally { $stream.Dispose() }
        if ($ocr.TextAngle -ne $null) { $result.Angle = [double]$ocr.TextAngle }
        $lines = New-Object System.Collections.Generic.List[string]
        $words = New-Object System.Collections.Generic.List[object]
        $lineNumber = 0
        foreach ($line in $ocr.Lines) {
            $lineNumber++
            $lines.Add($line.Text)
            foreach ($word in $line.Words) {
                $box = $word.BoundingRect
                $words.Add([ordered]@{ Text = $word.Text; X = $box.X; Y = $box.Y; Width = $box.Width; Height = $box.Height; Line = $lineNumber })
            }
        }
        $result.Text = [string]::Join([Environment]::NewLine, $lines)
        $result.Words = $words.ToArray()
    } catch {
        $result.Error = $_.Exception.Message
    }
    return $result
}

# Renders one PDF page to a PNG in the cache folder at 300 DPI. PdfPage.Size is in device
# independent pixels of 1/96 inch.
function Export-PdfPage($document, [int]$number, [string]$target) {
    $pdfPage = $document.GetPage([uint32]($number - 1))
    try {
        $options = New-Object Windows.Data.Pdf.PdfPageRenderOptions
        $options.DestinationWidth = [uint32][Math]::Round($pdfPage.Size.Width * 300 / 96)
        $options.DestinationHeight = [uint32][Math]::Round($pdfPage.Size.Height * 300 / 96)
        $memory = New-Object Windows.Storage.Streams.InMemoryRandomAccessStream
        try {
            Wait-Action ($pdfPage.RenderToStreamAsync($memory, $options))
            $reader = [System.IO.WindowsRuntimeStreamExtensions]::AsStreamForRead($memory.GetInputStreamAt(0))
            $output = [System.IO.File]::Create($target)
            try { $reader.CopyTo($output) } finally { $output.Dispose(); $reader.Dispose() }
        } finally { $memory.Dispose() }
        return @($pdfPage.Size.Width * 72 / 96, $pdfPage.Size.Height * 72 / 96)
    } finally { $pdfPage.Dispose() }
}

try {
    if ($ListLanguages) {
        [Windows.Media.Ocr.OcrEngine]::AvailableRecognizerLanguages |
            ForEach-Object { [pscustomobject]@{ tag = $_.LanguageTag; name = $_.DisplayName } } |
            ConvertTo-Json -Compress
        exit 0
    }
    if (-not $InputPath -or -not $OutputJson) { throw 'Use -ListLanguages, or -InputPath with -OutputJson.' }
    if (-not (Test-Path -LiteralPath $InputPath -PathType Leaf)) { throw "Cannot load the input file: $InputPath" }
    if (-not $CacheFolder) { $CacheFolder = [System.IO.Path]::GetTempPath() }
    $null = New-Item -ItemType Directory -Force -Path $CacheFolder
    $engine = Get-Engine $Language
    $results = New-Object System.Collections.Generic.List[object]
    if ([System.IO.Path]::GetExtension($InputPath).ToLowerInvariant() -eq '.pdf') {
        try {
            $pdfFile = Wait-Operation ([Windows.Storage.StorageFile]::GetFileFromPathAsync($InputPath)) ([Windows.Storage.StorageFile])
            $document = Wait-Operation ([Windows.Data.Pdf.PdfDocument]::LoadFromFileAsync($pdfFile)) ([Windows.Data.Pdf.PdfDocument])
        } catch {
            $reason = $_.Exception.ToString()
            if ($reason -match 'password') { throw "The PDF is encrypted and needs a password: $reason" }
            throw "Cannot load the PDF: $reason"
        }
        foreach ($number in (Select-Pages $Pages ([int]$document.PageCount))) {
            $image = Join-Path $CacheFolder ('pdf-page-' + [Guid]::NewGuid().ToString('N') + '-' + $number + '.png')
            $size = Export-PdfPage $document $number $image
            $results.Add((Read-Page $engine $image $number $size[0] $size[1]))
        }
    } else {
        $results.Add((Read-Page $engine $InputPath 1 0 0))
    }
    $json = ConvertTo-Json -InputObject $results.ToArray() -Depth 6 -Compress
    [System.IO.File]::WriteAllText($OutputJson, $json, (New-Object System.Text.UTF8Encoding $false))
    exit 0
} catch {
    [Console]::Error.WriteLine($_.Exception.Message)
    exit 1
}
