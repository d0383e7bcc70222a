// Stand-in for Shimadzu's LabSolutions IO module (Shimadzu.LabSolutions.IO and
// ShimadzuDataConverter), which no registry serves and which reads proprietary .lcd and .qgd
// files. It reads a tab-separated text file of its own instead:
//   DataFile<TAB>path of the data file
//   SampleName<TAB>name
//   Event<TAB>segment<TAB>event<TAB>channel<TAB>MRM or SIM<TAB>+ or -<TAB>start mass<TAB>end mass<TAB>CE
//   Scan<TAB>segment<TAB>event<TAB>retention time in ms<TAB>values
// Masses are integers scaled by 10000 and stored as the instrument stores them (an .lcd MRM end
// mass negative, a .qgd one positive; .qgd collision energies scaled by 100). A scan of an MRM
// event holds one intensity per channel, channels numbered from 1; a scan of a SIM event holds
// mass=intensity centroids. Only the members that the converter calls are here.
namespace Shimadzu.LabSolutions.IO
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using Shimadzu.LabSolutions.IO.Data;

    public enum IoModuleResult
    {
        NO_ERROR,
        ERROR
    }

    public class IoModuleObject
    {
        public IoModule IO { get; } = new IoModule();

        public List<DataObject> DataCollection => IO.DataCollection;
    }

    public class IoModule
    {
        internal List<DataObject> DataCollection { get; } = new List<DataObject>();

        public IoModuleResult LoadData(string filename)
        {
            try
            {
                DataCollection.Add(new DataObject(File.ReadAllLines(filename)));
                return IoModuleResult.NO_ERROR;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                return IoModuleResult.ERROR;
            }
        }

        public void Close()
        {
            DataCollection.Clear();
        }
    }
}

namespace Shimadzu.LabSolutions.IO.Data
{
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using Shimadzu.LabSolutions.IO.FileProperty;
    using Shimadzu.LabSolutions.IO.Generic;
    using Shimadzu.LabSolutions.IO.Generic.Param.MS;
    using ShimadzuDataConverter;

    public class DataObject
    {
        internal DataObject(string[] lines)
        {
            var rows = lines.Select(l => l.Split('\t')).ToList();
            SampleInfoFile = new SampleInfoFile { DataFile = rows.Where(r => r[0] == "DataFile").Select(r => r.ElementAtOrDefault(1)).FirstOrDefault() };
            SampleInfo = new SampleInfo { SampleName = rows.Where(r => r[0] == "SampleName").Select(r => r.ElementAtOrDefault(1)).FirstOrDefault() };
            var events = rows.Where(r => r[0] == "Event").Select(r => new MSEventInfo
            {
                Segment = int.Parse(r[1]),
                Event = int.Parse(r[2]),
                Channel = int.Parse(r[3]),
                AnalysisMode = r[4] == "SIM" ? AcqModes.SIM : AcqModes.MRM,
                Polarity = r[5] == "+" ? Polarities.Positive : r[5] == "-" ? Polarities.Negative : Polarities.None,
                StartMz = int.Parse(r[6]),
                EndMz = int.Parse(r[7]),
                CE = double.Parse(r[8], CultureInfo.InvariantCulture)
            }).ToList();
            MS = new MSData(events, rows.Where(r => r[0] == "Scan").ToList());
        }

        public MSData MS { get; }

        public SampleInfoFile SampleInfoFile { get; }

        public SampleInfo SampleInfo { get; }
    }

    /// <summary>
    /// The stand-in answers the parameter, chromatogram and spectrum calls from this one object.
    /// </summary>
    public class MSData
    {
        private readonly List<MSEventInfo> events;
        private readonly List<string[]> scans;

        internal MSData(List<MSEventInfo> events, List<string[]> scans)
        {
            this.events = events;
            this.scans = scans;
        }

        public MSData Parameters => this;

        public MSData Chromatogram => this;

        public MSData Spectrum => this;

        public IoModuleResult GetEventInfo(out List<MSEventInfo> eventInfoList)
        {
            eventInfoList = events;
            return IoModuleResult.NO_ERROR;
        }

        /// <summary>
        /// The asked channel's intensities and times from the scans of its segment and event. The
        /// transition comes back with its EndMass negated.
        /// </summary>
        public IoModuleResult GetChromatogrambyEvent(out MassChromatogram massChromatogram, MzTransition transition)
        {
            var eventInfo = events.FirstOrDefault(e => e.Segment == transition.Segment && e.Event == transition.Event && e.Channel == transition.Channel);
            var eventScans = scans.Where(s => int.Parse(s[1]) == transition.Segment && int.Parse(s[2]) == transition.Event).ToList();
            massChromatogram = new MassChromatogram
            {
                Transition = new MzTransition
                {
                    CE = transition.CE,
                    Channel = transition.Channel,
                    EndMass = -transition.EndMass,
                    Event = transition.Event,
                    Number = transition.Number,
                    Segment = transition.Segment,
                    StartMass = transition.StartMass
                },
                Polarity = eventInfo?.Polarity ?? Polarities.None,
                RetTimeList = eventScans.Select(s => int.Parse(s[3])).ToList(),
                ChromIntList = eventScans.Select(s => double.Parse(s[3 + transition.Channel], CultureInfo.InvariantCulture)).ToList()
            };
            return eventInfo == null ? IoModuleResult.ERROR : IoModuleResult.NO_ERROR;
        }

        /// <summary>
        /// Scans are numbered from 1; asking past the last one gives an error result.
        /// </summary>
        public IoModuleResult GetMSSpectrumByScan(out MassSpectrum massSpectrum, uint scan)
        {
            massSpectrum = null;
            if (scan < 1 || scan > scans.Count)
                return IoModuleResult.ERROR;

            var row = scans[(int)scan - 1];
            var mode = events.First(e => e.Segment == int.Parse(row[1]) && e.Event == int.Parse(row[2])).AnalysisMode;
            massSpectrum = new MassSpectrum
            {
                AnalysisMode = mode,
                RetentionTime = int.Parse(row[3]),
                CentroidList = mode != AcqModes.SIM ? new List<Centroid>() : row.Skip(4).Select(c => c.Split('=')).Select(p => new Centroid
                {
                    Mass = int.Parse(p[0]),
                    Intensity = double.Parse(p[1], CultureInfo.InvariantCulture)
                }).ToList()
            };
            return IoModuleResult.NO_ERROR;
        }
    }

    public class MassChromatogram
    {
        public MzTransition Transition { get; set; }

        public Polarities Polarity { get; set; }

        public List<double> ChromIntList { get; set; }

        /// <summary>
        /// Retention times in milliseconds.
        /// </summary>
        public List<int> RetTimeList { get; set; }
    }

    public class MassSpectrum
    {
        public AcqModes AnalysisMode { get; set; }

        /// <summary>
        /// In milliseconds.
        /// </summary>
        public int RetentionTime { get; set; }

        public List<Centroid> CentroidList { get; set; }
    }

    public class Centroid
    {
        public int Mass { get; set; }

        public double Intensity { get; set; }
    }
}

namespace Shimadzu.LabSolutions.IO.FileProperty
{
    public class SampleInfoFile
    {
        public string DataFile { get; set; }
    }

    public class SampleInfo
    {
        public string SampleName { get; set; }
    }
}

namespace Shimadzu.LabSolutions.IO.Generic
{
    public enum Polarities
    {
        None,
        Positive,
        Negative
    }
}

namespace Shimadzu.LabSolutions.IO.Generic.Param.MS
{
    using Shimadzu.LabSolutions.IO.Generic;

    public enum AcqModes
    {
        SIM,
        MRM
    }

    public class MSEventInfo
    {
        public int Segment { get; set; }

        public int Event { get; set; }

        public int Channel { get; set; }

        public AcqModes AnalysisMode { get; set; }

        public Polarities Polarity { get; set; }

        public int StartMz { get; set; }

        public int EndMz { get; set; }

        public double CE { get; set; }
    }
}

namespace ShimadzuDataConverter
{
    public class MzTransition
    {
        public double CE { get; set; }

        public int Channel { get; set; }

        public int EndMass { get; set; }

        public int Event { get; set; }

        public int Number { get; set; }

        public int Segment { get; set; }

        public int StartMass { get; set; }
    }
}
