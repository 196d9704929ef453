/*
 * Holds the data shared between recognition and the interface: installed OCR languages, one page
 * of results with its editable text and status, and the preprocessing switches. OcrPage raises
 * PropertyChanged only for Text, Status and Display; its other properties are plain, so a bound
 * view does not see changes to them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;

namespace WelsaTec.OCR
{
    public sealed class OcrLanguage
    {
        public string tag { get; set; }
        public string name { get; set; }
        /// <summary>
        /// Shown as the name followed by the tag, separated by a dash.
        /// </summary>
        public override string ToString() { return name + " — " + tag; }
    }
    public sealed class OcrPage : INotifyPropertyChanged
    {
        private string text;
        private string status;

        public int Number { get; set; }
        public string InputPath { get; set; }
        public string SourcePath { get; set; }
        public string ImagePath { get; set; }
        public int PixelWidth { get; set; }
        public int PixelHeight { get; set; }
        public double PageWidthPoints { get; set; }
        public double PageHeightPoints { get; set; }
        public double? Angle { get; set; }
        public List<OcrWord> Words { get; set; }
        public List<OcrRegion> Regions { get; set; }
        public PreprocessOptions Processing { get; set; }
        public string OriginalText { get; set; }
        /// <summary>
        /// Null is stored and read back as an empty string.
        /// </summary>
        public string Text { get { return text ?? ""; } set { text = value ?? ""; Changed("Text"); } }
        public string Status { get { return status ?? ""; } set { status = value ?? ""; Changed("Status"); Changed("Display"); } }
        /// <summary>
        /// Built from Number, the file name of SourcePath and Status. Number 3, a source ending in
        /// a.pdf and status Done give "03  a.pdf", with "Done" on a second line.
        /// </summary>
        public string Display { get { return String.Format("{0:00}  {1}\n{2}", Number, Path.GetFileName(SourcePath), Status); } }
        /// <summary>
        /// Words and Regions start as empty lists and OriginalText as empty text, so none of them
        /// is null on a new page.
        /// </summary>
        public OcrPage() { Words = new List<OcrWord>(); Regions = new List<OcrRegion>(); OriginalText = ""; }
        public event PropertyChangedEventHandler PropertyChanged;
        private void Changed([CallerMemberName] string name = null) { PropertyChangedEventHandler h = PropertyChanged; if (h != null) h(this, new PropertyChangedEventArgs(name)); }
    }
    public sealed class PreprocessOptions
    {
        public bool AutoEnhance { get; set; }
        public bool Deskew { get; set; }
        public bool CropWhite { get; set; }
        public bool Grayscale { get; set; }
        public bool BlackWhite { get; set; }
        public bool Denoise { get; set; }
        public bool Perspective { get; set; }
        public int TargetDpi { get; set; }
        public int JpegQuality { get; set; }
        /// <summary>
        /// JpegQuality defaults to 90; Stamp records these defaults when no options are given.
        /// </summary>
        public PreprocessOptions() { JpegQuality = 90; }
    }
}
