// Stand-in for Thermo's MSFileReader COM library (MSFileReaderLib), which no registry serves and
// which reads proprietary .raw files. It reads a tab-separated text file of its own instead:
//   SampleName<TAB>name
//   Method
//   ...instrument method text, handed out as it stands...
//   EndMethod
//   Scan<TAB>time in minutes<TAB>filter string<TAB>one intensity per product range of the filter
// Only the members that the converter calls are here.
namespace MSFileReaderLib
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;

    public interface IXRawfile5
    {
        void Open(string szFileName);

        void SetCurrentController(int nControllerType, int nControllerNumber);

        void GetFileName(ref string pbstrFileName);

        void GetSeqRowSampleName(ref string pbstrSampleName);

        void GetNumSpectra(ref int pnNumberOfSpectra);

        void GetInstMethod(int nInstMethodItem, ref string pbstrInstMethod);

        void GetFilters(ref object pvarFilterArray, ref int pnArraySize);

        void GetChroData(int nChroType1, int nChroOperator, int nChroType2, string bstrFilter, string bstrMassRanges1, string bstrMassRanges2, double dDelay, ref double pdStartTime, ref double pdEndTime, int nSmoothingType, int nSmoothingValue, ref object pvarChroData, ref object pvarPeakFlags, ref int pnArraySize);

        void Close();
    }

    public class MSFileReader_XRawfile : IXRawfile5
    {
        private string fileName;
        private string sampleName;
        private string instMethod;
        private List<string[]> scans;

        /// <summary>
        /// Throws when the file is missing or unreadable.
        /// </summary>
        public void Open(string szFileName)
        {
            var lines = File.ReadAllLines(szFileName);
            fileName = szFileName;
            sampleName = lines.Select(l => l.Split('\t')).Where(c => c[0] == "SampleName").Select(c => c.ElementAtOrDefault(1)).FirstOrDefault() ?? "";
            instMethod = string.Join("\n", lines.SkipWhile(l => l != "Method").Skip(1).TakeWhile(l => l != "EndMethod"));
            scans = lines.Select(l => l.Split('\t')).Where(c => c[0] == "Scan").ToList();
        }

        /// <summary>
        /// The file holds one MS controller, so there is nothing to select.
        /// </summary>
        public void SetCurrentController(int nControllerType, int nControllerNumber)
        {
        }

        public void GetFileName(ref string pbstrFileName)
        {
            pbstrFileName = fileName;
        }

        public void GetSeqRowSampleName(ref string pbstrSampleName)
        {
            pbstrSampleName = sampleName;
        }

        public void GetNumSpectra(ref int pnNumberOfSpectra)
        {
            pnNumberOfSpectra = scans.Count;
        }

        public void GetInstMethod(int nInstMethodItem, ref string pbstrInstMethod)
        {
            pbstrInstMethod = instMethod;
        }

        public void GetFilters(ref object pvarFilterArray, ref int pnArraySize)
        {
            var filters = scans.Select(s => s[2]).Distinct().ToArray();
            pvarFilterArray = filters;
            pnArraySize = filters.Length;
        }

        /// <summary>
        /// Gives the chromatogram of one product range: the times and that range's intensities of
        /// the scans whose filter has the same text before '[' and holds the range, as a
        /// double[2, n] with n in pnArraySize.
        /// </summary>
        public void GetChroData(int nChroType1, int nChroOperator, int nChroType2, string bstrFilter, string bstrMassRanges1, string bstrMassRanges2, double dDelay, ref double pdStartTime, ref double pdEndTime, int nSmoothingType, int nSmoothingValue, ref object pvarChroData, ref object pvarPeakFlags, ref int pnArraySize)
        {
            var filterFront = bstrFilter.Substring(0, bstrFilter.IndexOf('['));
            var points = new List<double[]>();
            foreach (var scan in scans)
            {
                var filter = scan[2];
                var ranges = filter.Substring(filter.IndexOf('[') + 1).TrimEnd(']').Split(',').Select(r => r.Trim()).ToList();
                var rangeIndex = ranges.IndexOf(bstrMassRanges1.Trim());
                if (filter.Substring(0, filter.IndexOf('[')) == filterFront && rangeIndex >= 0)
                    points.Add(new[] { double.Parse(scan[1], CultureInfo.InvariantCulture), double.Parse(scan[3 + rangeIndex], CultureInfo.InvariantCulture) });
            }

            var data = new double[2, points.Count];
            for (int i = 0; i < points.Count; i++)
            {
                data[0, i] = points[i][0];
                data[1, i] = points[i][1];
            }
            pvarChroData = data;
            pnArraySize = points.Count;
        }

        public void Close()
        {
            scans = null;
        }
    }
}
