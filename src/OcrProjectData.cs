/*
 * Plain data shapes for a saved OCR project: a version, a UTC save time and a list of pages, each
 * holding file names, pixel and point sizes, an optional angle, words, regions, cleanup options
 * and both original and current text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

namespace WelsaTec.OCR
{
    sealed class OcrProjectPage
    {
        string inputPath;
        string sourcePath;
        public int Number { get; set; }
        /// <summary>
        /// Both path setters keep only the file name, so assigning a folder path ending in scan.png
        /// stores just scan.png.
        /// </summary>
        public string InputPath { get { return inputPath; } set { inputPath = Path.GetFileName(value); } }
        public string SourcePath { get { return sourcePath; } set { sourcePath = Path.GetFileName(value); } }
        public string ImagePart { get; set; }
        public int PixelWidth { get; set; }
        public int PixelHeight { get; set; }
        public double PageWidthPoints { get; set; }
        public double PageHeightPoints { get; set; }
        public double? Angle { get; set; }
        public List<OcrWord> Words { get; set; }
        public List<OcrRegion> Regions { get; set; }
        public PreprocessOptions Processing { get; set; }
        public string OriginalText { get; set; }
        public string Text { get; set; }
        public string Status { get; set; }
    }

    sealed class OcrProjectData
    {
        public int Version { get; set; }
        public DateTime SavedUtc { get; set; }
        public List<OcrProjectPage> Pages { get; set; }
    }
}
