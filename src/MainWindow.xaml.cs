/*
 * Converts dropped data files into .trc files written next to each source, and provides a window
 * with converter, method editor and log views. A drop starts DoConversion on the thread pool. It
 * splits the files into groups that run in parallel. Each file is sent by its extension to a
 * reader that builds a DataFile of traces, which is then serialized to disk. Workers send
 * (message, count) tuples through IProgress to ManageProgress, which updates the log, status and
 * progress bar bound to this window's dependency properties. A token source shared with the cancel
 * button stops a batch, and IsDataFileDropAcceptable blocks new drops and exit while a batch runs.
 */
namespace TracesDataFileConverter
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Globalization;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Reflection;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media;
    using System.Xml;
    using System.Xml.Linq;
    using MSFileReaderLib;
    using Shimadzu.LabSolutions.IO;
    using Shimadzu.LabSolutions.IO.Data;
    using Shimadzu.LabSolutions.IO.FileProperty;
    using Shimadzu.LabSolutions.IO.Generic;
    using Shimadzu.LabSolutions.IO.Generic.Param.MS;
    using ShimadzuDataConverter;
    using Traces;
    using Traces.MU;
    using Traces.Shimadzu;
    using Traces.Thermo;
    using DataObject = Shimadzu.LabSolutions.IO.Data.DataObject;

    public partial class MainWindow : Window
    {
        /// <summary>
        /// Created for each dropped batch and set back to null once the batch ends, so the cancel
        /// button only signals while a batch exists. Every per-file step in the batch is given its
        /// token.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource = null;

        /// <summary>
        /// Text that the xmlns attribute of the mzXML root element must contain; if it is missing,
        /// the mzXML reader returns null and the file is reported as skipped.
        /// </summary>
        private const string expected_mzXMLSchema = "mzXML_3.1";
        /// <summary>
        /// Namespace text that the mzML root's xmlns attribute must contain before any chromatogram
        /// is read.
        /// </summary>
        private const string expected_mzMLSchema = "http://psi.hupo.org/ms/mzml";


        public string VersionString
        {
            get => (string)GetValue(VersionStringProperty);
            set { SetValue(VersionStringProperty, value); }
        }

        /// <summary>
        /// Lower bound for the scan interval used when filling gaps in mzXML traces. It is in the
        /// same unit as mzXML retention times and is divided by 60 in the reader (default 1.0). The
        /// drop handler copies it before a batch starts, so edits during a run have no effect on
        /// that run.
        /// </summary>
        public double sciexCycleTimeLowerLimit
        {
            get => (double)GetValue(sciexCycleTimeLowerLimitProperty);
            set => SetValue(sciexCycleTimeLowerLimitProperty, value);

        }

        /// <summary>
        /// Width of the smoothing window applied to mzXML and Thermo traces (default 1.2). Both
        /// readers divide it by 60 before calling SmoothByTimeWindow.
        /// </summary>
        public double sciexSmoothingWidth
        {
            get => (double)GetValue(sciexSmoothingWidthProperty);
            set => SetValue(sciexSmoothingWidthProperty, value);

        }

        /// <summary>
        /// Number of passes SmoothByTimeWindow makes over each mzXML or Thermo trace (default 2).
        /// </summary>
        public int sciexSmoothingRepetition
        {
            get => (int)GetValue( sciexSmoothingRepetitionProperty);
            set => SetValue(sciexSmoothingRepetitionProperty, value);

        }
        /// <summary>
        /// Status line: "Ready" when idle, "Converting..." during a batch, "Cancel requested" after
        /// the cancel button, and back to "Ready" when ManageProgress handles "Finished".
        /// </summary>
        public string statusText
        {
            get => (string)GetValue(statusTextProperty);
            set { SetValue(statusTextProperty, value); }
        }

        /// <summary>
        /// Glyph text of the maximize/restore button, switched between two code points by
        /// MainWindow_StateChanged and ToggleWindowMaximized_Click.
        /// </summary>
        public string windowResizeButtonText
        {
            get => (string)GetValue(windowResizeButtonTextProperty);
            set => SetValue(windowResizeButtonTextProperty, value);
        }
        /// <summary>
        /// Prompt in the drop area. It is replaced with progress or cancel text during a batch and
        /// restored to defaultMessage when the batch finishes.
        /// </summary>
        public string dropBoxText
        {
            get => (string)GetValue(dropBoxTextProperty);
            set => SetValue(dropBoxTextProperty, value);
        }

        /// <summary>
        /// Used both as dropBoxText's default and as the text restored on "Finished", so the idle
        /// prompt is set in one place.
        /// </summary>
        private static string defaultMessage = "Drop datafiles to convert";

        /// <summary>
        /// Change callback of logText. Every append scrolls the log viewer to its end, so the
        /// newest entry stays in view.
        /// </summary>
        private static void OnLogTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var mainWindow = d as MainWindow;

            mainWindow.logsGridScrollViewer.ScrollToEnd();
        }
        /// <summary>
        /// The whole log as one string. Entries are appended with a long-time stamp and a trailing
        /// newline, and the clear button empties it.
        /// </summary>
        public string logText
        {
            get => (string)GetValue(logTextProperty);
            set => SetValue(logTextProperty, value);
        }

        /// <summary>
        /// Percentage shown in the progress bar, taken from the progress expression and truncated
        /// to int.
        /// </summary>
        public int progressValue
        {
            get => (int)GetValue(progressValueProperty);
            set => SetValue(progressValueProperty, value);
        }

        public Visibility progressBarVisibility
        {
            get => (Visibility)GetValue(progressBarVisibilityProperty);
            set => SetValue(progressBarVisibilityProperty, value);
        }

        /// <summary>
        /// SetMode makes exactly one of the three grids Visible. The others are set Hidden, not
        /// Collapsed, so they keep their layout space.
        /// </summary>
        public Visibility converterGridVisibility
        {
            get => (Visibility)GetValue(converterGridVisibilityProperty);
            set => SetValue(converterGridVisibilityProperty, value);
        }

        public Visibility logsGridVisibility
        {
            get => (Visibility)GetValue(logsGridVisibilityProperty);
            set => SetValue(logsGridVisibilityProperty, value);
        }
        public Visibility editMethodGridVisibility
        {
            get => (Visibility)GetValue(editMethodGridVisibilityProperty);
            set => SetValue(editMethodGridVisibilityProperty, value);
        }


        /// <summary>
        /// False while a batch runs. During that time DragEnter refuses drops and the exit button
        /// does nothing. The drop handler sets it back in its finally block.
        /// </summary>
        public bool IsDataFileDropAcceptable
        {
            get => (bool)GetValue(IsDataFileDropAcceptableProperty);
            set => SetValue(IsDataFileDropAcceptableProperty, value);
        }



        public static readonly DependencyProperty VersionStringProperty =
            DependencyProperty.Register("VersionStringProperty", typeof(string), typeof(MainWindow),
                new PropertyMetadata("TRACES Data File Converter " + $" {Assembly.GetExecutingAssembly().GetName().Version.Major}.{Assembly.GetExecutingAssembly().GetName().Version.Minor} (Build {Assembly.GetExecutingAssembly().GetName().Version.Build}.{Assembly.GetExecutingAssembly().GetName().Version.Revision})"));


        public static readonly DependencyProperty sciexCycleTimeLowerLimitProperty =
            DependencyProperty.Register("sciexCycleTimeLowerLimit", typeof(double), typeof(MainWindow),
                new PropertyMetadata(1.0));

        public static readonly DependencyProperty sciexSmoothingWidthProperty =
            DependencyProperty.Register("sciexSmoothingWidth", typeof(double), typeof(MainWindow),
                new PropertyMetadata(1.2));

        public static readonly DependencyProperty sciexSmoothingRepetitionProperty =
            DependencyProperty.Register("sciexSmoothingRepetition", typeof(int), typeof(MainWindow),
                new PropertyMetadata(2));

        public static readonly DependencyProperty statusTextProperty =
            DependencyProperty.Register("statusText", typeof(string), typeof(MainWindow),
                new PropertyMetadata("Ready"));

        /// <summary>
        /// Matches the glyph that the state handlers set for a window that is not maximized.
        /// </summary>
        public static readonly DependencyProperty windowResizeButtonTextProperty =
            DependencyProperty.Register("windowResizeButtonText", typeof(string), typeof(MainWindow),
                new PropertyMetadata(char.ConvertFromUtf32(Convert.ToInt32("E20C", 16))));

        public static readonly DependencyProperty dropBoxTextProperty =
            DependencyProperty.Register("dropBoxText", typeof(string), typeof(MainWindow),
                new PropertyMetadata(defaultMessage));

        public static readonly DependencyProperty logTextProperty = 
            DependencyProperty.Register("logText", typeof(string), typeof(MainWindow),
                new PropertyMetadata("", OnLogTextChanged));

        public static readonly DependencyProperty progressValueProperty =
            DependencyProperty.Register("progressValue", typeof(int), typeof(MainWindow),
                new PropertyMetadata(0));

        public static readonly DependencyProperty progressBarVisibilityProperty =
            DependencyProperty.Register("progressBarVisibility", typeof(Visibility), typeof(MainWindow),
                new PropertyMetadata(Visibility.Collapsed));

        public static readonly DependencyProperty converterGridVisibilityProperty =
            DependencyProperty.Register("converterGridVisibility", typeof(Visibility), typeof(MainWindow),
                new PropertyMetadata(Visibility.Visible));

        public static readonly DependencyProperty logsGridVisibilityProperty =
            DependencyProperty.Register("logsGridVisibility", typeof(Visibility), typeof(MainWindow),
                new PropertyMetadata(Visibility.Hidden));

        public static readonly DependencyProperty editMethodGridVisibilityProperty =
            DependencyProperty.Register("editMethodGridVisibility", typeof(Visibility), typeof(MainWindow),
                new PropertyMetadata(Visibility.Hidden));


        public static readonly DependencyProperty IsDataFileDropAcceptableProperty =
            DependencyProperty.Register("IsDataFileDropAcceptable", typeof(bool), typeof(MainWindow),
                new PropertyMetadata(true));


        /// <summary>
        /// Number of paths in the current drop. It is set once at drop time and used as the
        /// denominator of progress.
        /// </summary>
        private int numberOfFilesRequestedForConversion = 0;
        /// <summary>
        /// Running sum of Item2 over all progress reports. Saved, skipped and failed files each
        /// report 1, while "Converting" and "Finished" report 0.
        /// </summary>
        private int numberOfFilesFinished = 0;

        /// <summary>
        /// Percent of files done, or -1 when no files were requested. Example: 3 of 8 done gives 3
        /// / 8 * 100 = 37.5, shown as 37 after the cast in ManageProgress.
        /// </summary>
        private double progress => numberOfFilesRequestedForConversion > 0 ?  ((double) numberOfFilesFinished) / numberOfFilesRequestedForConversion * 100.0 : -1.0;

        public MainWindow()
        {
            this.InitializeComponent();

            // Binding the window to itself lets the XAML bind directly to the dependency
            // properties declared above.
            DataContext = this;
        }

        /// <summary>
        /// Runs on the UI thread. The Progress&lt;T&gt; created in the drop handler posts each
        /// report to the context it was created on, and the finally block there calls this method
        /// directly. Item1 selects the handling: "Converting" and "Finished" change the prompt,
        /// status and bar, and any other text is logged as it is. Item2 is then added to the
        /// finished count and the percentage is recomputed.
        /// </summary>
        private void ManageProgress(Tuple<string, int> t)
        {
            switch (t.Item1)
            {
                case "Converting":
                    logText += DateTime.Now.ToLongTimeString() + ": Conversion Started.\n";
                    dropBoxText = "Converting...";
                    statusText = "Converting...";
                    progressBarVisibility = Visibility.Visible;

                    break;
                case "Finished":
                    logText += DateTime.Now.ToLongTimeString() + ": Finished.\n";
                    dropBoxText = defaultMessage;
                    statusText = "Ready";
                    progressBarVisibility = Visibility.Collapsed;

                    break;
                default:
                    logText += DateTime.Now.ToLongTimeString() + ": " + t.Item1 + "\n";
                    break;
            }
            this.numberOfFilesFinished += t.Item2;
            progressValue = (int)progress;
        }

        /// <summary>
        /// Exit is ignored while a batch is running, that is, while drops are not accepted.
        /// </summary>
        private void ExitButton_Click(object sender, RoutedEventArgs e)
        {
            if (IsDataFileDropAcceptable)
                Application.Current.Shutdown();
        }

        /// <summary>
        /// Only a left press on the title bar grid drags the window. Presses from elsewhere that
        /// reach this handler are ignored.
        /// </summary>
        private void MainWindow_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (sender == this.titleBarGrid && e.ChangedButton == MouseButton.Left)
                DragMove();
        }

        /// <summary>
        /// Opens the app icon's context menu on a mouse press, without waiting for a right click.
        /// </summary>
        private void OpenMainContextMenu_Click(object sender, MouseButtonEventArgs e)
        {
            this.appIconImage.ContextMenu.IsOpen = true;
        }


        /// <summary>
        /// Each toolbar button switches views through SetMode, which keeps the highlights and
        /// visible grid consistent.
        /// </summary>
        private void ConverterButton_Click(object sender, RoutedEventArgs e)
        {
            SetMode(ToolMode.Converter);
        }
        private void EditMethodButton_Click(object sender, RoutedEventArgs e)
        {
            SetMode(ToolMode.MethodEditor);
        }
        private void LogsButton_Click(object sender, RoutedEventArgs e)
        {
            SetMode(ToolMode.LogViewer);
        }

        /// <summary>
        /// Starts in converter mode so the button highlights match the grid that is visible by
        /// default.
        /// </summary>
        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            SetMode(ToolMode.Converter);
        }
        /// <summary>
        /// Keeps the resize glyph in step when the window state changes by means other than the
        /// toggle button.
        /// </summary>
        private void MainWindow_StateChanged(object sender, EventArgs e)
        {
            if (this.WindowState == WindowState.Maximized)
            {
                windowResizeButtonText = char.ConvertFromUtf32(Convert.ToInt32("E1D8", 16));
            }
            else
            {
                windowResizeButtonText = char.ConvertFromUtf32(Convert.ToInt32("E20C", 16));
            }
        }

        /// <summary>
        /// Signals the token shared by every per-file step of the running batch. Work stops at its
        /// next check of the token, which is why the prompt asks the user to wait. A click while
        /// idle only logs the request.
        /// </summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            if (cancellationTokenSource != null)
            {
                cancellationTokenSource.Cancel();
            }

            logText += DateTime.Now.ToLongTimeString() + ": Cancel requested.\n";
            dropBoxText = "Cancelling. Please wait...";
            statusText = "Cancel requested";
        }

        private void ClearLogButton_Click(object sender, RoutedEventArgs e)
        {
            logText = "";
        }

        /// <summary>
        /// Switches the state and sets the glyph at once; the StateChanged handler then sets the
        /// same glyph again.
        /// </summary>
        private void ToggleWindowMaximized_Click(object sender, RoutedEventArgs e)
        {
            if (this.WindowState == WindowState.Maximized)
            {
                this.WindowState = WindowState.Normal;
                windowResizeButtonText = char.ConvertFromUtf32(Convert.ToInt32("E20C", 16));
            }
            else
            {
                this.WindowState = WindowState.Maximized;
                windowResizeButtonText = char.ConvertFromUtf32(Convert.ToInt32("E1D8", 16));

            }
        }
        /// <summary>
        /// Gives the chosen button a DodgerBlue border and black label and greys out the other two.
        /// It then shows only the matching grid. A mode not listed changes nothing.
        /// </summary>
        private void SetMode(ToolMode mode)
        {
            switch (mode)
            {
                case ToolMode.Converter:
                    this.converterButton.BorderBrush = new SolidColorBrush(Colors.DodgerBlue);
                    this.editMethodButton.BorderBrush = new SolidColorBrush(Color.FromRgb(0xf2, 0xf2, 0xf2));
                    this.logsButton.BorderBrush = new SolidColorBrush(Color.FromRgb(0xf2, 0xf2, 0xf2));
                    converterGridVisibility = Visibility.Visible;
                    editMethodGridVisibility = Visibility.Hidden;
                    logsGridVisibility = Visibility.Hidden;
                    this.convertButtonLabelIcon.Foreground = new SolidColorBrush(Colors.Black);
                    this.convertButtonLabelText.Foreground = new SolidColorBrush(Colors.Black);
                    this.editMethodButtonLabelIcon.Foreground = new SolidColorBrush(Colors.Gray);
                    this.editMethodButtonLabelText.Foreground = new SolidColorBrush(Colors.Gray);
                    this.logsButtonLabelIcon.Foreground = new SolidColorBrush(Colors.Gray);
                    this.logsButtonLabelText.Foreground = new SolidColorBrush(Colors.Gray);
                    break;
                case ToolMode.MethodEditor:
                    this.converterButton.BorderBrush = new SolidColorBrush(Color.FromRgb(0xf2, 0xf2, 0xf2));
                    this.editMethodButton.BorderBrush = new SolidColorBrush(Colors.DodgerBlue);
                    this.logsButton.BorderBrush = new SolidColorBrush(Color.FromRgb(0xf2, 0xf2, 0xf2));
                    converterGridVisibility = Visibility.Hidden;
                    editMethodGridVisibility = Visibility.Visible;
                    logsGridVisibility = Visibility.Hidden;
                    this.convertButtonLabelIcon.Foreground = new SolidColorBrush(Colors.Gray);
                    this.convertButtonLabelText.Foreground = new SolidColorBrush(Colors.Gray);
                    this.editMethodButtonLabelIcon.Foreground = new SolidColorBrush(Colors.Black);
                    this.editMethodButtonLabelText.Foreground = new SolidColorBrush(Colors.Black);
                    this.logsButtonLabelIcon.Foreground = new SolidColorBrush(Colors.Gray);
                    this.logsButtonLabelText.Foreground = new SolidColorBrush(Colors.Gray);
                    break;
                case ToolMode.LogViewer:
                    this.converterButton.BorderBrush = new SolidColorBrush(Color.FromRgb(0xf2, 0xf2, 0xf2));
                    this.editMethodButton.BorderBrush = new SolidColorBrush(Color.FromRgb(0xf2, 0xf2, 0xf2));
                    this.logsButton.BorderBrush = new SolidColorBrush(Colors.DodgerBlue);
                    converterGridVisibility = Visibility.Hidden;
                    editMethodGridVisibility = Visibility.Hidden;
                    logsGridVisibility = Visibility.Visible;

                    this.convertButtonLabelIcon.Foreground = new SolidColorBrush(Colors.Gray);
                    this.convertButtonLabelText.Foreground = new SolidColorBrush(Colors.Gray);
                    this.editMethodButtonLabelIcon.Foreground = new SolidColorBrush(Colors.Gray);
                    this.editMethodButtonLabelText.Foreground = new SolidColorBrush(Colors.Gray);
                    this.logsButtonLabelIcon.Foreground = new SolidColorBrush(Colors.Black);
                    this.logsButtonLabelText.Foreground = new SolidColorBrush(Colors.Black);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Shows a copy cursor only for file drops while no batch runs. Any other data, or a drop
        /// during a batch, gets the no-drop cursor.
        /// </summary>
        private void ConverterGrid_DragEnter(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop) && IsDataFileDropAcceptable)
            {
                e.Effects = DragDropEffects.Copy;
                e.Handled = true;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
        }

        /// <summary>
        /// Starts a batch: blocks further drops, resets the counters and awaits DoConversion on the
        /// thread pool, so the UI stays responsive. The settings are copied to locals first because
        /// dependency properties may only be read on the UI thread. However the run ends, the
        /// finally block re-enables drops and logs Finished. The token source is disposed by its
        /// using block and then cleared.
        /// </summary>
        private async void ConverterGrid_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                var fullPathNames = e.Data.GetData(DataFormats.FileDrop) as string[];
                if (fullPathNames != null && fullPathNames.Count() > 0)
                {
                    this.IsDataFileDropAcceptable = false;
                    numberOfFilesRequestedForConversion = fullPathNames.Count();
                    numberOfFilesFinished = 0;

                    // Created on the UI thread so that reports from worker threads are posted back
                    // to it and can touch the bound properties.
                    var progress = new Progress<Tuple<string, int>>(ManageProgress);

                    using (cancellationTokenSource = new CancellationTokenSource())
                    {
                        try
                        {
                            var cToken = cancellationTokenSource.Token;

                            double _sciexCycleTimeLowerLimit = sciexCycleTimeLowerLimit;
                            double _sciexSmoothingWidth = sciexSmoothingWidth;
                            int _sciexSmoothingRepetition = sciexSmoothingRepetition;

                            // Passing the token to Task.Run as well means a cancel before the task
                            // starts ends this await with TaskCanceledException.
                            await Task.Run(() => DoConversion(fullPathNames, progress, cToken, _sciexCycleTimeLowerLimit, _sciexSmoothingWidth, _sciexSmoothingRepetition), cToken);
                        }
                        catch (TaskCanceledException)
                        {
                            // operation canceled
                            // remove empty output files

                            foreach (var fullPathName in fullPathNames)
                            {
                                // Only zero-length files are removed, so finished outputs stay.
                                var trcPathName = fullPathName.Substring(0, fullPathName.Length - (Path.GetExtension(fullPathName).Length)) + ".trc";
                                // The .trc name is built with the same rule CreateAndSaveTrcFile
                                // uses, so run1.mzXML maps to run1.trc.
                                if (File.Exists(trcPathName))
                                {
                                    FileInfo info = new FileInfo(trcPathName);
                                    if (info.Length == 0)
                                        File.Delete(trcPathName);
                                }
                            }


                        }
                        finally
                        {
                            // Runs even when the conversion throws, so the window never stays
                            // closed to new drops.
                            this.IsDataFileDropAcceptable = true;
                            ManageProgress(Tuple.Create("Finished", 0));
                        }

                    }

                    // Cleared after disposal so a later cancel click does not reach the disposed
                    // source.
                    cancellationTokenSource = null;
                }

                e.Handled = true;
            }

        }

        /// <summary>
        /// Splits the files into at most one group per worker. Each group is converted in order on
        /// its own task, and the groups run in parallel. Example: 10 files on 8 logical processors
        /// gives 7 workers, 10 / 7 + 1 = 2 files per group, and 5 groups. Three files on 4
        /// processors give groups of 2 and 1. Folders and missing paths are reported as skipped
        /// with a count of 1. The method returns true.
        /// </summary>
        private async Task<Boolean> DoConversion(string[] filenames, IProgress<Tuple<string, int>> progress, CancellationToken cToken, double _sciexCycleTimeLowerLimit, double _sciexSmoothingWidth, int _sciexSmoothingRepetition, MrmSchedule mrmSchedule = null)
        {
            progress.Report(Tuple.Create("Converting", 0));
            var tasks = new List<Task<Boolean>>();

            // One processor is left free, with a minimum of one worker.
            int processorCount = Math.Max(Environment.ProcessorCount - 1, 1);

            int perProcCount = (filenames.Count() / processorCount) + 1;
            // File i goes to group i / perProcCount, so each group keeps the drop order of its
            // files.
            var fileNameGroups = filenames.Select((v, i) => new { v, i }).GroupBy(v => v.i / perProcCount).Select(g => g.Select(v => v.v).ToList()).ToList();

            foreach (var _filenames in fileNameGroups)
            {
                tasks.Add(Task.Run(async () =>
                {
                    foreach (var filename in _filenames)
                    {
                        if (File.Exists(filename))
                        {
                            // A file that fails is reported and the rest of the group goes on;
                            // cancellation still ends the batch.
                            try
                            {
                                // Files in the same group are converted one after another, so a
                                // slow file delays only its own group.
                                await CreateAndSaveTrcFile(filename, progress, cToken, _sciexCycleTimeLowerLimit,
                                    _sciexSmoothingWidth, _sciexSmoothingRepetition, mrmSchedule);
                            }
                            catch (Exception ex) when (!(ex is OperationCanceledException))
                            {
                                progress.Report(Tuple.Create("Conversion failed: " + filename + ": " + ex.Message, 1));
                            }
                        }
                        else if (Directory.Exists(filename))
                            progress.Report(Tuple.Create("Skipped: " + filename + " is a folder", 1));
                        else
                            progress.Report(Tuple.Create("Skipped: " + filename + " file does not exist", 1));
                    }
                    return true;
                }, cToken));
            }

            // The groups run side by side; all are awaited once they have started.
            await Task.WhenAll(tasks);

            return true;
        }

        /// <summary>
        /// Converts one file and writes the result beside it with the extension replaced by .trc,
        /// overwriting an earlier output. A cancel before the start returns false without a report.
        /// When CreateDataFile returns null (an unsupported extension or no usable traces), an
        /// existing .trc of that name is deleted and the file is reported as skipped.
        /// </summary>
        private async Task<Boolean> CreateAndSaveTrcFile(string filename, IProgress<Tuple<string, int>> progress, CancellationToken cToken, double _sciexCycleTimeLowerLimit, double _sciexSmoothingWidth, int _sciexSmoothingRepetition, MrmSchedule mrmSchedule = null)
        {
            if (cToken.IsCancellationRequested) return false;

            var dataFile = await CreateDataFile(filename, cToken, _sciexCycleTimeLowerLimit, _sciexSmoothingWidth, _sciexSmoothingRepetition, mrmSchedule);

            if (dataFile != null)
            {

                // For "sample.lcd" this gives "sample.trc". A name without an extension simply
                // gets ".trc" appended.
                var saveFileName = filename.Substring(0, filename.Length - (Path.GetExtension(filename).Length))   + ".trc";
                // Serialization runs as its own pool task with the token, so it can also end early
                // on cancel.
                var memStr = await Task.Run(async () =>
                    await DataFileHandler.SerializeDataAsync(dataFile, cToken), cToken);

                // Nothing is written for a null or empty stream, so the output file is only
                // created once there is data to copy.
                if (memStr != null && memStr.Length > 0)
                {
                    using (FileStream fs = new FileStream(saveFileName, FileMode.Create))
                    {
                        // CopyTo starts at the current position, so the stream is rewound first to
                        // write it in full.
                        memStr.Seek(0, SeekOrigin.Begin);
                        memStr.CopyTo(fs);
                        progress.Report(Tuple.Create("File saved as: " + saveFileName, 1));
                    }
                }
            }
            else
            {
                // A stale output beside the source file is removed.
                var saveFileName = filename.Substring(0, filename.Length - (Path.GetExtension(filename).Length)) + ".trc";

                if (File.Exists(saveFileName))
                    File.Delete(saveFileName);
                progress.Report(Tuple.Create("File skipped: " + filename, 1));
            }



            return true;

        }


        /// <summary>
        /// Picks a reader from the upper-cased extension and returns its DataFile, or null for any
        /// other extension. Matching ignores case, so .mzxml and .mzXML both reach the mzXML
        /// reader. .QGD files use the same Shimadzu reader as .LCD, called with IsLCD false.
        /// </summary>
        private async Task<DataFile> CreateDataFile(string filename, CancellationToken cToken, double _sciexCycleTimeLowerLimit, double _sciexSmoothingWidth, int _sciexSmoothingRepetition, MrmSchedule mrmSchedule = null)
        {
            SourceType type = SourceType.Unknown;
            var ext = Path.GetExtension(filename).ToUpper();

            if (ext == ".TXT")
            {
                // .TXT covers two text formats. The MU check runs first, and any file it rejects
                // is read as Shimadzu text.
                if (await MUTextDataHandler.IsValidFileFormat(filename))
                    type = SourceType.GCMS_MU_convert;
                else
                    type = SourceType.ShimadzuText;
            }
            else if (ext == ".MZXML")
            {
                type = SourceType.mzWiff;
            }
            else if (ext == ".LCD")
            {
                type = SourceType.ShimadzuLcd;
            }
            else if (ext == ".QGD")
            {
                type = SourceType.ShimadzuQgd;
            }
            else if (ext == ".RAW")
            {
                type = SourceType.ThermoRaw;
            }
            else if (ext == ".TRCDEF")
            {
                type = SourceType.TRC_Definition;
            }
            else if (ext == ".MZML")
            {
                type = SourceType.mzML;
            }

            DataFile dataFile;
            switch (type)
            {
                case SourceType.ShimadzuLcd:
                    dataFile = await CreateDataFileFromShimadzuLcd(filename, cToken);
                    break;
                case SourceType.ShimadzuQgd:
                    dataFile = await CreateDataFileFromShimadzuLcd(filename, cToken, false);
                    break;
                case SourceType.ShimadzuText:
                    dataFile = await CreateDataFileFromShimadzuText(filename, cToken);
                    break;
                case SourceType.mzWiff:
                    // Only mzXML uses the cycle-time lower limit; the Thermo reader takes only the
                    // smoothing settings.
                    dataFile = await CreateDataFileFromMzWiff(filename, cToken, _sciexCycleTimeLowerLimit, _sciexSmoothingWidth, _sciexSmoothingRepetition);
                    break;
                case SourceType.ThermoRaw:
                    dataFile = await CreateDataFileFromThermoRaw(filename, cToken, _sciexSmoothingWidth, _sciexSmoothingRepetition);
                    break;
                case SourceType.GCMS_MU_convert:
                    dataFile = await CreateDataFileFromGCMS_MU_convert(filename, cToken);
                    break;
                case SourceType.TRC_Definition:
                    dataFile = await CreateDataFileFromTRCDefinition(filename, cToken);
                    break;
                case SourceType.mzML:
                    dataFile = await CreateDataFileFromMzML(filename, cToken);
                    break;
                case SourceType.Unknown:
                    dataFile = null;
                    break;
                default:
                    dataFile = null;
                    break;


            }

            return dataFile;
        }

        /// <summary>
        /// Builds a DataFile from a tab-separated transition list whose first row holds the column
        /// names. Each later row becomes a dictionary keyed by those names and must have Q1, Q3, CE
        /// and Polarity columns. The resulting traces hold generated values, not measured ones:
        /// every trace shares one time axis and has pseudo-random intensities.
        /// </summary>
        private async Task<DataFile> CreateDataFileFromTRCDefinition(string filename, CancellationToken cToken, MrmSchedule mrmSchedule = null)
        {
            string input = null;
            try
            {
                using (FileStream fs = new FileStream(filename, FileMode.Open))
                {
                    using (StreamReader reader = new StreamReader(fs))
                    {
                        input = reader.ReadToEnd();
                    }
                }
            }
            catch (Exception)
            {
                // An unreadable definition file is skipped.
                return null;
            }

            // Either kind of line break splits rows, and empty lines are dropped. Cells are split
            // on tabs only.
            var inputs = input.Split(new char[] { '\r', '\n'}, StringSplitOptions.RemoveEmptyEntries).Select(item => item.Split(new char[] { '\t' }).ToList()).ToList();

            var headers = inputs[0];
            // Cell n of a row is keyed by header n. The header row maps to itself and is removed
            // on the next line.
            var keyValuePairs = inputs.Select(i => i.Select((item, index) => new KeyValuePair<string, string>(headers[index], item)).ToDictionary(x => x.Key, x => x.Value)).ToList();
            keyValuePairs.RemoveAt(0);
            

            var channelsCount = keyValuePairs.Count();
            double cycleTime = channelsCount / 1000.0;

            var cycle = (int)(600.0 / cycleTime);
            // Each trace gets 600 points spaced 1/60 apart, so the times run from 0 to 599/60 ≈
            // 9.98.
            cycle = 600;
            cycleTime = 1.0 / 60.0;
            var traces = new List<SingleTrace>();

            // The fixed seed makes the generated intensities the same on every run. NextDouble
            // gives values in [0, 1), so the intensities fall in [0, 1e6).
            var rnd = new Random(1);
            foreach (var dic in keyValuePairs)
            {
                // TryParse uses the current culture here and leaves 0 when a value does not parse.
                double.TryParse(dic["Q1"], out var _q1);
                double.TryParse(dic["Q3"], out var _q3);
                // -1 marks a missing CE. An empty cell keeps it, and the transition is then built
                // without a collision energy.
                double _ce = -1;
                if (!string.IsNullOrEmpty(dic["CE"]))
                    double.TryParse(dic["CE"], out _ce);
                Polarity _pol = Polarity.Positive;
                // Only the exact text "Negative" gives negative polarity; every other value is
                // treated as positive.
                if (dic["Polarity"] == "Negative")
                    _pol = Polarity.Negative;
                Transition transition;
                // Masses are rounded to three decimals, so 301.14159 becomes 301.142.
                if (_ce < 0.0)
                    transition = new Transition(Math.Round(_q1, 3), Math.Round(_q3, 3), _pol);
                else
                    transition = new Transition(Math.Round(_q1, 3), Math.Round(_q3, 3), _ce, _pol);
                var td = new TraceData(cycle);
                td.Time = new double[cycle];
                td.Intensity = new double[cycle];
                for (int i = 0; i < cycle; i++)
                {
                    td.Time[i] = i * cycleTime;
                    td.Intensity[i] = Math.Abs(rnd.NextDouble() * 1e6);
                }

                var trace = new SingleTrace(transition, td);
                traces.Add(trace);
            }

            // File name and sample name both come from the definition file's name without its
            // extension.
            var dataFile = new DataFile();
            dataFile.SetTraces(traces);
            dataFile.FileName = Path.GetFileNameWithoutExtension(filename);
            dataFile.SampleName = Path.GetFileNameWithoutExtension(filename);
            return dataFile;
        }


        /// <summary>
        /// Reads SRM chromatograms from a Thermo raw file through the MSFileReader COM interface.
        /// Transitions come from the scan filter strings, one per Q3 mass range, and collision
        /// energies are looked up in events parsed from the instrument method. Each transition's
        /// chromatogram is then requested with its own filter and range, cleaned, smoothed and
        /// wrapped as a trace. Returns null when there are no spectra or no traces, and the finally
        /// block closes the file on every path.
        /// </summary>
        private async Task<DataFile> CreateDataFileFromThermoRaw(string filename, CancellationToken cToken, double _sciexSmoothingWidth, int _sciexSmoothingRepetition, MrmSchedule mrmSchedule = null)
        {
            IXRawfile5 rawFile = new MSFileReader_XRawfile();
            try
            {
                rawFile.Open(filename);

                // Selects the controller that the later name, spectrum, filter and chromatogram
                // calls act on.
                rawFile.SetCurrentController(0, 1);

                string fileName = null;
                rawFile.GetFileName(ref fileName);

                string sampleName = null;
                rawFile.GetSeqRowSampleName(ref sampleName);
                int numberOfSpectra = -1;
                rawFile.GetNumSpectra(ref numberOfSpectra);

                if (!(numberOfSpectra > 0))
                    return null;


                // When present, the instrument method text is parsed into SRM events that carry
                // collision energies.
                string InstMethod = null;
                rawFile.GetInstMethod(0, ref InstMethod);
                List<ThermoSRMEvent> SRMEvents = new List<ThermoSRMEvent>();
                if (InstMethod != null)
                {
                    SRMEvents = ThermoInstMethodStringAnalyzer.ExtractEventsFromString(InstMethod);
                }

                // Duplicate SRM events from the instrument method are collapsed by polarity, Q1,
                // Q3 and collision energy. A collision energy is attached only when exactly one
                // event matches a transition; without a method there are no events.
                var groupedSRMEvents = SRMEvents.GroupBy(item => new { p = item.Polarity, q1 = item.Q1, q3 = item.Q3, ce = item.CE });
                var groupedSRMEventsDistinct = groupedSRMEvents.Select(item => item.First()).ToList();

                object filters = null;
                int filternumbers = 0;
                rawFile.GetFilters(ref filters, ref filternumbers);

                // The COM call returns the filters as an object that holds a string array.
                string[] filterStrings = (string[])filters;

                // transitions, transitionFilterStrings and Q3massRanges grow together in the parse
                // loop. timesList and intensitiesList get one entry per filter string in the
                // request loop, so all five lists are read by the same index.
                List<string> transitionFilterStrings = new List<string>();
                List<Transition> transitions = new List<Transition>();
                List<double[]> timesList = new List<double[]>();
                List<double[]> intensitiesList = new List<double[]>();

                List<string> Q3massRanges = new List<string>();


                foreach (var filter in filterStrings)
                {
                    // Only filters that contain "SRM ms2" yield transitions; all other filters are
                    // passed over.
                    if (filter.Contains("SRM ms2"))
                    {

                        Polarity polarity = Polarity.NotDefined;
                        // The first character of the filter gives the polarity: '+' or '-'. Any
                        // other character leaves it NotDefined.
                        if (filter.First() == '+')
                        {
                            polarity = Polarity.Positive;
                        }
                        else if (filter.First() == '-')
                        {
                            polarity = Polarity.Negative;
                        }

                        // Skips "SRM ms2" and the space after it. Example: "+ c ESI SRM ms2
                        // 500.300 [200.100-200.300, 300.000-300.200]" leaves "500.300
                        // [200.100-200.300, 300.000-300.200]". That splits into "500.300",
                        // "200.100-200.300" and "300.000-300.200".
                        int pos = filter.IndexOf("SRM ms2") + 8;
                        var transition = filter.Substring(pos);
                        var transitionParts = transition.Split(new char[] { ' ', '[', ']', ',' }, StringSplitOptions.RemoveEmptyEntries);

                        int filterBracketPos = filter.IndexOf('[');

                        // filterFront keeps everything up to and including '['. Each range can
                        // then be rebuilt as a one-range filter, such as "+ c ESI SRM ms2 500.300
                        // [200.100-200.300]".
                        var filterFront = filter.Substring(0, filterBracketPos + 1);

                        double q1mz = -1.0;
                        // The first part is the precursor m/z, parsed with the invariant culture.
                        // TryParse sets it to 0 when the text does not parse.
                        double.TryParse(transitionParts.First(), CultureInfo.InvariantCulture, out q1mz);

                        decimal q3from = -1M;
                        decimal q3to = -1M;
                        for (int i = 1; i < transitionParts.Count(); i++)
                        {

                            // One filter string and one mass range are added with each transition,
                            // to request that chromatogram separately. A range that does not parse
                            // adds none of the three, so the lists keep the same indexes.
                            var rangeString = transitionParts[i];
                            var rangeStrings = rangeString.Split(new char[] { '-' });

                            if (rangeStrings.Length == 2)
                            {
                                if (decimal.TryParse(rangeStrings[0], CultureInfo.InvariantCulture, out q3from))
                                {
                                    if (decimal.TryParse(rangeStrings[1], CultureInfo.InvariantCulture, out q3to))
                                    {
                                        // The product m/z is the middle of the range: (200.100 +
                                        // 200.300) / 2 = 200.2. Working in decimal keeps the
                                        // midpoint exact until the conversion to double.
                                        double q3mz = (double)((q3from + q3to) / 2M);

                                        // Doubles are compared exactly here, so an event's Q1 and
                                        // Q3 must equal the parsed values bit for bit to supply a
                                        // CE.
                                        var ceList = groupedSRMEventsDistinct.Where(item => item.Polarity == polarity && item.Q1 == q1mz && item.Q3 == q3mz).ToList();

                                        Transition tr;
                                        if (ceList.Count() == 1)
                                        {
                                            tr = new Transition(q1mz, q3mz, ceList.First().CE, polarity);
                                        }
                                        else
                                        {
                                            tr = new Transition(q1mz, q3mz, polarity);
                                        }
                                        transitions.Add(tr);
                                        transitionFilterStrings.Add(filterFront + transitionParts[i] + "]");
                                        Q3massRanges.Add(transitionParts[i]);
                                    }
                                    else
                                    {
                                        // unsupported...
                                        continue;
                                    }
                                }
                            }
                            else
                            {
                                // unsupported...
                                continue;
                            }
                        }
                    }
                }


                // One chromatogram request per filter string. Index i also selects the transition
                // and mass range that were added with it.
                for (int i = 0; i < transitionFilterStrings.Count(); i++)
                {
                    double st = 0.0;
                    double et = 0.0;
                    object chrodata = null;
                    object peakflags = null;

                    int arraysize = -1;

                    // Local function that fills the shared ref variables for index i. It passes 0
                    // as the tolerance argument.
                    IXRawfile5 getChroData(double tolerance)
                    {
                        rawFile.GetChroData(0, 0, 0, transitionFilterStrings[i], Q3massRanges[i], null, tolerance, ref st, ref et, 0, 0, ref chrodata, ref peakflags, ref arraysize);
                        return rawFile;
                    }

                    rawFile = getChroData(0);
                    // An empty chromatogram leaves null entries so the index keeps matching
                    // transitionFilterStrings. Such a trace is left out below.
                    if (arraysize == 0)
                    {
                        timesList.Add(null);
                        intensitiesList.Add(null);
                    }
                    else
                    {
                        // The returned array holds times in row 0 and intensities in row 1. They
                        // are copied into two separate arrays of arraysize points.
                        double[,] data = (double[,])chrodata;

                        double[] tt = new double[arraysize];
                        double[] ii = new double[arraysize];
                        for (int j = 0; j < arraysize; j++)
                        {
                            tt[j] = data[0, j];
                            ii[j] = data[1, j];
                        }

                        timesList.Add(tt);
                        intensitiesList.Add(ii);
                    }

                    // The COM output objects are reset so the next request starts from null.
                    chrodata = null;
                    peakflags = null;
                }

                var traces = new List<SingleTrace>();
                for (int i = 0; i < transitions.Count(); i++)
                {
                    if (timesList[i] == null)
                        continue;

                    var tracedata = new TraceData(timesList[i].Length);
                    tracedata.Time = timesList[i];
                    tracedata.Intensity = intensitiesList[i];
                    // Cleanup returns the TraceData that is used from here on, so its result
                    // replaces tracedata before smoothing.
                    tracedata = TraceData.Cleanup(tracedata);


                    // Divided by 60 as in the mzXML path, where the times are converted from
                    // seconds to minutes.
                    tracedata.SmoothByTimeWindow(_sciexSmoothingWidth / 60.0, _sciexSmoothingRepetition);

                    var trace = new SingleTrace(transitions[i], tracedata);
                    traces.Add(trace);
                }

                var dataFile = new DataFile();
                dataFile.SetTraces(traces);
                dataFile.FileName = Path.GetFileNameWithoutExtension(filename);
                // The sample name comes from the sequence row, unlike the mzXML and mzML readers,
                // which use the file name.
                dataFile.SampleName = sampleName;

                if (dataFile.Traces.Count == 0)
                    return null;
                return dataFile;
            }
            finally
            {
                rawFile.Close();
            }
        }

        /// <summary>
        /// Reads a Shimadzu LabSolutions data file. MRM events are read as chromatograms, and SIM
        /// traces are rebuilt from the centroids of every SIM spectrum. Only the first data object
        /// in the file is used. Returns null when loading or event lookup fails, the file has no
        /// data object, or no trace results.
        /// </summary>
        private async Task<DataFile> CreateDataFileFromShimadzuLcd(string filename, CancellationToken cToken, bool IsLCD = true, MrmSchedule mrmSchedule = null)
        {
            // End masses are negated for LCD files and kept as they are for QGD files before they
            // are used to look up chromatograms.
            var MRMEndMassFactor = IsLCD ? -1 : 1;
            var dataFile = new DataFile();

            var ioModuleObj = new IoModuleObject();
            // LoadData opens the file; any result other than NO_ERROR ends the method with null.
            var result = ioModuleObj.IO.LoadData(filename);
            if (result != IoModuleResult.NO_ERROR)
                return null;

            var dataList = new List<DataObject>();
            foreach (var data in ioModuleObj.DataCollection)
                dataList.Add(data);

            if (dataList.Count == 0)
            {
                ioModuleObj.IO.Close();
                return null;
            }

            // Event info is read from the first data object's MS parameters. Each event gives its
            // mode, masses, polarity and CE.
            result = dataList[0].MS.Parameters.GetEventInfo(out var eventInfoList);
            if (result != IoModuleResult.NO_ERROR)
            {
                ioModuleObj.IO.Close();
                return null;
            }

            var mrmTransitions = new List<MzTransition>();
            var simTargets = new List<Tuple<MzTransition, Polarities>>();
            foreach (var eventItem in eventInfoList)
            {
                // CE is made positive and rounded to two decimals: -25.004 becomes 25.004, then
                // Math.Round(2500.4) / 100 = 25.
                var ce = eventItem.CE > 0 ? eventItem.CE : -1 * eventItem.CE;
                ce = Math.Round(ce * 100) / 100;
                var tr = new MzTransition
                {
                    CE = ce,
                    Channel = eventItem.Channel,
                    EndMass = eventItem.EndMz * MRMEndMassFactor,
                    Event = eventItem.Event,
                    Number = 0,
                    Segment = eventItem.Segment,
                    StartMass = eventItem.StartMz
                };
                // Events in any mode other than SIM or MRM are ignored.
                switch (eventItem.AnalysisMode)
                {
                    case AcqModes.SIM:
                        simTargets.Add(new Tuple<MzTransition, Polarities>(tr, eventItem.Polarity));
                        break;
                    case AcqModes.MRM:
                        mrmTransitions.Add(tr);
                        break;
                }

            }

            var traces = new List<SingleTrace>();

            foreach (var tr in mrmTransitions)
            {
                // Each MRM event's chromatogram is looked up by the MzTransition built above. An
                // event whose chromatogram has no points is skipped.
                result = dataList[0].MS.Chromatogram.GetChromatogrambyEvent(out var massChromObj, tr);

                if (massChromObj.ChromIntList.Count() == 0)
                {
                    continue;
                }

                // The masses are divided by 10000, and q3 by -10000, so a stored end mass of
                // -2002000 gives 200.2.
                var q1 = massChromObj.Transition.StartMass / 10000.0;
                var q3 = massChromObj.Transition.EndMass / -10000.0;

                var ce = tr.CE;
                // For QGD files the CE is also divided by 100.
                if (!IsLCD)
                    ce /= 100.0;

                var pol = Polarity.NotDefined;
                switch (massChromObj.Polarity)
                {
                    case Polarities.None:
                        pol = Polarity.NotDefined;
                        break;
                    case Polarities.Positive:
                        pol = Polarity.Positive;
                        break;
                    case Polarities.Negative:
                        pol = Polarity.Negative;
                        break;
                    default:
                        pol = Polarity.NotDefined;
                        break;
                }


                var trans = new Transition(q1, q3, ce, pol);
                // Retention times are divided by 60000, so a stored value of 90000 gives 1.5.
                var td = new TraceData(massChromObj.ChromIntList.Count())
                {
                    Intensity = massChromObj.ChromIntList.Select(x => (double)x).ToArray(),
                    Time = massChromObj.RetTimeList.Select(x => (double)x / 60000).ToArray()
                };
                td = TraceData.Cleanup(td);

                traces.Add(new SingleTrace(trans, td));
                massChromObj = null;
            }

            // SIM points are gathered per transition in two parallel lists, one for times and one
            // for intensities.
            var simDictionary = new Dictionary<Transition, Tuple<List<double>, List<double>>>();

            foreach (var simTarget in simTargets)
            {
                var pol = Polarity.NotDefined;
                switch (simTarget.Item2)
                {

                    case Polarities.None:
                        pol = Polarity.NotDefined;
                        break;
                    case Polarities.Positive:
                        pol = Polarity.Positive;
                        break;
                    case Polarities.Negative:
                        pol = Polarity.Negative;
                        break;
                    default:
                        pol = Polarity.NotDefined;
                        break;
                }
                // SIM targets use the start mass as both Q1 and Q3, with CE 0.
                var transition = new Transition(simTarget.Item1.StartMass / 10000.0, simTarget.Item1.StartMass / 10000.0, 0, pol);
                // Two SIM events with the same mass, collision energy and polarity build equal
                // keys and share one trace.
                simDictionary[transition] = Tuple.Create(new List<double>(), new List<double>());
            }

            if (simDictionary.Count > 0)
            {


                // Scans are read from number 1 upward until the module returns an error, which
                // ends the loop. Non-SIM scans are passed over.
                for (uint i = 1; i < UInt32.MaxValue; i++)
                {
                    result = dataList[0].MS.Spectrum.GetMSSpectrumByScan(out var massSpectrum, i);
                    if (result != IoModuleResult.NO_ERROR)
                        break;

                    var analysisMode = massSpectrum.AnalysisMode;
                    if (analysisMode != AcqModes.SIM)
                        continue;

                    var centroidList = massSpectrum.CentroidList;

                    var time = massSpectrum.RetentionTime / 60000.0;
                    foreach (var centroid in centroidList)
                    {
                        var mass = centroid.Mass / 10000.0;
                        var intensity = centroid.Intensity;

                        // Each centroid's point goes to the first SIM key whose Q1 equals its mass
                        // exactly. The time and intensity lists grow in step.
                        var chromatogram = simDictionary.Where(kvp => kvp.Key.Q1 == mass).First().Value;
                        chromatogram.Item1.Add(time);
                        chromatogram.Item2.Add(intensity);
                    }

                }

                // Each SIM key becomes one trace, even if no scan added a point to it.
                foreach (var dictionaryItem in simDictionary)
                {
                    var transition = dictionaryItem.Key;
                    var time = dictionaryItem.Value.Item1.ToArray();
                    var intensity = dictionaryItem.Value.Item2.ToArray();

                    var td = new TraceData(time.Length)
                    {
                        Intensity = intensity,
                        Time = time
                    };
                    td = TraceData.Cleanup(td);

                    traces.Add(new SingleTrace(transition, td));
                }
            }

            dataFile.SetTraces(traces);

            // File and sample names come from the first data object. An empty sample name falls
            // back to the data file's name without its extension.
            var sampleInfoFile = dataList[0].SampleInfoFile;
            var sampleInfo = dataList[0].SampleInfo;

            dataFile.FileName = Path.GetFileName(sampleInfoFile.DataFile);
            if (string.IsNullOrEmpty(sampleInfo.SampleName))
                dataFile.SampleName = Path.GetFileNameWithoutExtension(dataFile.FileName);
            else
                dataFile.SampleName = sampleInfo.SampleName;

            ioModuleObj.IO.Close();

            if (dataFile.Traces.Count() == 0)
                return null;

            return dataFile;
        }

        /// <summary>
        /// Reads a Shimadzu text export through ShimadzuTextDataHandler. The file stays open for
        /// the whole parse and is closed before the method returns.
        /// </summary>
        private async Task<DataFile> CreateDataFileFromShimadzuText(string filename, CancellationToken cToken, MrmSchedule mrmSchedule = null)
        {
            DataFile dataFile = null;
            var shimadzuFileHandler = new ShimadzuTextDataHandler();

            try
            {
                using (FileStream fs = new FileStream(filename, FileMode.Open))
                {
                    // An ArgumentException leaves dataFile null, so the caller skips the file.
                    dataFile = await shimadzuFileHandler.CreateDataFromTextFileAsync(fs, cToken, true, false);
                }
            }
            catch (ArgumentException)
            {
            }

            return dataFile;
        }


        /// <summary>
        /// Builds traces from the MRM scans of an mzXML file. Each scan adds one point under its
        /// precursor m/z, base peak m/z, collision energy and polarity, so scans of the same
        /// transition collect in one list. The smallest step between times then sets a scan
        /// interval, gaps longer than two intervals get zero points at both ends, and every trace
        /// is smoothed. Returns null when the root namespace does not match or no MRM scan is
        /// found.
        /// </summary>
        private async Task<DataFile> CreateDataFileFromMzWiff(string filename, CancellationToken cToken, double _sciexCycleTimeLowerLimit, double _sciexSmoothingWidth, int _sciexSmoothingRepetition, MrmSchedule mrmSchedule = null)
        {
            var dataFile = new DataFile();
            var traces = new List<SingleTrace>();

            // Transition is the dictionary key, so equal transitions share one list of {time,
            // intensity} pairs.
            var transitionsDictionary = new Dictionary<Transition, List<double[]>>();

            var fileName = Path.GetFileName(filename);
            using (var sr = new StreamReader(filename))
            {
                using (var reader = XmlReader.Create(sr, new XmlReaderSettings() { Async = true }))
                {
                    // The root check runs synchronously on a pool thread. A missing mzXML element
                    // or namespace returns null.
                    if (await Task.Run(() =>
                    {
                        if (reader.ReadToFollowing("mzXML"))
                        {
                            return (reader.GetAttribute("xmlns").Contains(expected_mzXMLSchema));
                        }
                        else
                            return false;
                    }))
                    {
                        // read the MRM scans
                        while (await Task.Run(() => reader.ReadToFollowing("scan")))
                        {
                            // Scans of another type are passed over.
                            if (reader.GetAttribute("scanType") != "MRM")
                                continue;

                            // A polarity attribute of "+" or "-" sets the polarity; any other
                            // value, including a missing attribute, gives NotDefined.
                            var polarityString = reader.GetAttribute("polarity");
                            var polarity = Polarity.NotDefined;
                            switch (polarityString)
                            {
                                case "+":
                                    polarity = Polarity.Positive;
                                    break;
                                case "-":
                                    polarity = Polarity.Negative;
                                    break;
                                default:
                                    polarity = Polarity.NotDefined;
                                    break;
                            }

                            var retentionTimeString = reader.GetAttribute("retentionTime");
                            // retentionTime is a duration such as "PT75.5S". Dropping the two
                            // leading characters and the last one leaves 75.5, in seconds.
                            var retentionTime = double.Parse(retentionTimeString.Substring(2, retentionTimeString.Length - 3), CultureInfo.InvariantCulture);
                            var basePeakMz = reader.GetAttribute("basePeakMz");
                            var collisionEnergy = reader.GetAttribute("collisionEnergy");

                            reader.MoveToContent();
                            // Moves to the precursorMz element and reads its text node.
                            reader.ReadToDescendant("precursorMz");
                            await reader.ReadAsync();
                            var precursorMzString = await reader.GetValueAsync();
                            double.TryParse(precursorMzString, CultureInfo.InvariantCulture, out var precursorMz);
                            // Rounding through decimal keeps two places, so 500.3049 becomes
                            // 500.30.
                            precursorMz = (double)Math.Round((decimal)precursorMz, 2);
                            reader.MoveToElement();

                            // Moves on to the peaks element and reads its base64 text.
                            reader.ReadToFollowing("peaks");
                            await reader.ReadAsync();
                            var peaksString = await reader.GetValueAsync();
                            // The whole decoded array is reversed, so its first four bytes are the
                            // payload's last four in opposite order. On a little-endian machine,
                            // ToSingle then reads the last 32-bit value stored big-endian. That
                            // value is used as the point's intensity.
                            var peakBytes = Convert.FromBase64String(peaksString).Reverse().ToArray();
                            var intensity = BitConverter.ToSingle(peakBytes, 0);

                            // The base peak m/z serves as Q3. double.Parse throws if this
                            // attribute or collisionEnergy is missing or malformed, and
                            // DoConversion then reports the file as failed.
                            var transition = new Transition(precursorMz, double.Parse(basePeakMz, CultureInfo.InvariantCulture), double.Parse(collisionEnergy, CultureInfo.InvariantCulture), polarity);
                            if (!transitionsDictionary.ContainsKey(transition))
                            {
                                transitionsDictionary.Add(transition, new List<double[]>());
                            }
                            transitionsDictionary[transition].Add(new double[] { retentionTime, intensity });
                        }

                        // calculate the scanIntervalTime
                        var time = 10.0; // in seconds

                        // The interval is the smallest step between successive times in any trace,
                        // capped at 10 seconds. Because prevtime starts at 0, a trace's first time
                        // also counts as a step: times 30, 31.5 and 33 give steps 30, 1.5 and 1.5,
                        // so the interval is 1.5 seconds.
                        foreach (var kvp in transitionsDictionary)
                        {
                            var diff = 0.0;
                            var prevtime = 0.0;
                            foreach (var _time in kvp.Value.Select(x => x[0]))
                            {
                                diff = _time - prevtime;
                                time = diff < time ? diff : time;

                                prevtime = _time;
                            }
                        }

                        // Converts seconds to minutes, then raises the value to the lower limit:
                        // with the default 1.0, an interval of 0.5 s becomes 1/60 minute.
                        time /= 60.0;

                        if (time < _sciexCycleTimeLowerLimit / 60.0)
                            time = _sciexCycleTimeLowerLimit / 60.0;

                        dataFile = new DataFile();
                        foreach (var item in transitionsDictionary)
                        {
                            var traceData = new TraceData(item.Value.Count);

                            // Times are converted to minutes; intensities keep their values.
                            var timeList = item.Value.Select(x => x[0] / 60.0).ToList();
                            var intensityList = item.Value.Select(x => x[1]).ToList();

                            if (timeList.Count > 1)
                            {
                                // Walking backwards lets points be inserted at i without shifting
                                // indexes still to be visited. For a gap of more than two
                                // intervals, zero points are placed one interval after t0 and one
                                // before t1. With an interval of 1/60, times 1.0 and 1.1 get zeros
                                // at about 1.0167 and 1.0833.
                                for (int i = timeList.Count - 1; i > 0; i--)
                                {
                                    var t1 = timeList[i];
                                    var t0 = timeList[i - 1];

                                    if (timeList[i] - timeList[i - 1] > time * 2)
                                    {
                                        intensityList.Insert(i, 0.0);
                                        timeList.Insert(i, t1 - time);
                                        intensityList.Insert(i, 0.0);
                                        timeList.Insert(i, t0 + time);
                                    }
                                }
                            }

                            traceData.Time = timeList.ToArray();
                            traceData.Intensity = intensityList.ToArray();

                            // Smoothing runs after gap filling, so the inserted zeros are smoothed
                            // as well.
                            traceData.SmoothByTimeWindow(_sciexSmoothingWidth / 60.0, _sciexSmoothingRepetition);

                            var trace = new SingleTrace(item.Key, traceData);
                            traces.Add(trace);
                        }

                        dataFile.SetTraces(traces);
                        dataFile.FileName = fileName;
                        dataFile.SampleName = fileName;
                    }
                    else
                        return null;
                }
            }
            if (dataFile.Traces.Count() > 0)
                return dataFile;
            else
                return null;

        }
        /// <summary>
        /// Builds one trace per SRM chromatogram of an mzML file, loading each chromatogram element
        /// as its own XElement. Precursor and product m/z come from the isolation windows, CE from
        /// activation, and times and intensities from the binary data arrays. Returns null when the
        /// root namespace does not match or no SRM chromatogram is found.
        /// </summary>
        private async Task<DataFile> CreateDataFileFromMzML(string filename, CancellationToken cToken)
        {
            var dataFile = new DataFile();
            var traces = new List<SingleTrace>();

            var transitionsDictionary = new Dictionary<Transition, List<double[]>>();

            var fileName = Path.GetFileName(filename);

            using (var sr = new StreamReader(filename))
            {
                var settings = new XmlReaderSettings()
                {
                    Async = true,
                    IgnoreWhitespace = true
                };
                using (var reader = XmlReader.Create(sr, settings))
                {
                    if (await Task.Run(() =>
                    {
                        if (reader.ReadToFollowing("mzML"))
                        {
                            return (reader.GetAttribute("xmlns")
                                .Contains(expected_mzMLSchema));
                        }
                        else
                            return false;
                    }))
                    {

                        while (await Task.Run(() => reader.ReadToFollowing("chromatogram")))
                        {
                            // ReadSubtree loads only the current chromatogram into memory, while
                            // the reader keeps streaming the rest of the file.
                            var subTree = reader.ReadSubtree();
                            var document = XElement.Load(subTree);
                            var elements = document.Elements();
                            // Only direct cvParam children are checked. A chromatogram without one
                            // of accession MS:1001473 is passed over.
                            var isSrmChromatogram = elements.Where(element => element.Name.LocalName == "cvParam" && element.Attributes("accession").FirstOrDefault().Value == "MS:1001473").Count() > 0;
                            if (isSrmChromatogram)
                            {
                                // scan polarity
                                var ionTypeString = elements.Where(element => element.Name.LocalName == "cvParam" && (element.Attributes("accession").FirstOrDefault().Value == "MS:1000129" || element.Attributes("accession").FirstOrDefault().Value == "MS:1000130")).FirstOrDefault().Attribute("name").Value;

                                // Precursor and product m/z are read from the isolationWindow
                                // cvParam with accession MS:1000827. The activation CE
                                // (MS:1000045) is optional and becomes null when absent.
                                var precursorMz = document.Element("{http://psi.hupo.org/ms/mzml}precursor").Element("{http://psi.hupo.org/ms/mzml}isolationWindow").Elements().Where(x => x.Name.LocalName == "cvParam" && x.Attribute("accession").Value == "MS:1000827").FirstOrDefault().Attribute("value").Value;
                                var collisionEnergy = document.Element("{http://psi.hupo.org/ms/mzml}precursor").Element("{http://psi.hupo.org/ms/mzml}activation").Elements().Where(x => x.Name.LocalName == "cvParam" && x.Attribute("accession").Value == "MS:1000045")?.FirstOrDefault()?.Attribute("value").Value;

                                var productMz = document.Element("{http://psi.hupo.org/ms/mzml}product").Element("{http://psi.hupo.org/ms/mzml}isolationWindow").Elements().Where(x => x.Name.LocalName == "cvParam" && x.Attribute("accession").Value == "MS:1000827").FirstOrDefault().Attribute("value").Value;
                                // The time array is the binaryDataArray that has exactly one
                                // cvParam with accession MS:1000595; that cvParam's unitName also
                                // gives the time unit. Intensities come from the array marked
                                // MS:1000515.
                                var timeValues = document.Element("{http://psi.hupo.org/ms/mzml}binaryDataArrayList")
                                    .Elements("{http://psi.hupo.org/ms/mzml}binaryDataArray")
                                    .Where(x => x.Elements("{http://psi.hupo.org/ms/mzml}cvParam").Where(y => y.Attribute("accession").Value == "MS:1000595").Count() == 1)
                                    .FirstOrDefault()
                                    .Element("{http://psi.hupo.org/ms/mzml}binary").Value;
                                var timeUnitName = document.Element("{http://psi.hupo.org/ms/mzml}binaryDataArrayList")
                                    .Elements("{http://psi.hupo.org/ms/mzml}binaryDataArray")
                                    .Where(x => x.Elements("{http://psi.hupo.org/ms/mzml}cvParam").Where(y => y.Attribute("accession").Value == "MS:1000595").Count() == 1)
                                    .FirstOrDefault()
                                    .Elements("{http://psi.hupo.org/ms/mzml}cvParam")
                                    .Where(x => x.Attribute("accession").Value == "MS:1000595").FirstOrDefault()
                                    .Attribute("unitName").Value;

                                var intensities = document.Element("{http://psi.hupo.org/ms/mzml}binaryDataArrayList")
                                    .Elements("{http://psi.hupo.org/ms/mzml}binaryDataArray")
                                    .Where(x => x.Elements("{http://psi.hupo.org/ms/mzml}cvParam").Where(y => y.Attribute("accession").Value == "MS:1000515").Count() == 1)
                                    .FirstOrDefault()
                                    .Element("{http://psi.hupo.org/ms/mzml}binary").Value;


                                var polarity = Polarity.NotDefined;
                                var Q1 = -1.0;
                                var Q3 = -1.0;
                                var CE = -1.0;
                                // The polarity text comes from the cvParam with accession
                                // MS:1000129 or MS:1000130. Any name other than the two below
                                // leaves it NotDefined.
                                switch (ionTypeString)
                                {
                                    case "positive scan":
                                        polarity = Polarity.Positive;
                                        break;
                                    case "negative scan":
                                        polarity = Polarity.Negative;
                                        break;
                                    default:
                                        polarity = Polarity.NotDefined;
                                        break;
                                }

                                double.TryParse(precursorMz, CultureInfo.InvariantCulture, out Q1);
                                double.TryParse(productMz, CultureInfo.InvariantCulture, out Q3);
                                // A missing CE is parsed as "0".
                                double.TryParse(collisionEnergy ?? "0", CultureInfo.InvariantCulture, out CE);

                                // Q1 and Q3 keep two decimals and CE keeps one, so 500.3049
                                // becomes 500.3 and 25.04 becomes 25.0.
                                Q1 = Math.Round(Q1, 2);
                                Q3 = Math.Round(Q3, 2);
                                CE = Math.Round(CE, 1);
                                var transition = new Transition(Q1, Q3, CE, polarity);
                                if (!transitionsDictionary.ContainsKey(transition))
                                {
                                    transitionsDictionary.Add(transition, new List<double[]>());
                                }
                                var t = new List<double>();
                                var i = new List<Double>();

                                var bufferTimes = new byte[8];
                                using (var dst = new DeflateStream(new MemoryStream(Convert.FromBase64String(timeValues)), CompressionMode.Decompress))
                                using (var dsi = new DeflateStream(new MemoryStream(Convert.FromBase64String(intensities)), CompressionMode.Decompress))
                                {
                                    // The arrays are zlib-compressed. Skipping the two-byte zlib
                                    // header lets DeflateStream read the raw deflate data behind
                                    // it.
                                    dst.BaseStream.Seek(2, SeekOrigin.Begin);
                                    dsi.BaseStream.Seek(2, SeekOrigin.Begin);

                                    // Values are read as 8-byte doubles in machine byte order
                                    // until a read returns fewer than 8 bytes.
                                    while (dst.Read(bufferTimes, 0, 8) == 8)
                                        t.Add(BitConverter.ToDouble(bufferTimes, 0));

                                    while (dsi.Read(bufferTimes, 0, 8) == 8)
                                        i.Add(BitConverter.ToDouble(bufferTimes, 0));
                                }
                                var traceData = new TraceData(t.Count());

                                // Times in seconds are divided by 60, so 90 seconds becomes 1.5.
                                // Minutes and any other unit are kept as they are.
                                switch (timeUnitName)
                                {
                                    case "minute":
                                        traceData.Time = t.ToArray();
                                        break;
                                    case "second":
                                        traceData.Time = t.Select(x => x / 60).ToArray();
                                        break;
                                    default:
                                        traceData.Time = t.ToArray();
                                        break;
                                };
                                traceData.Intensity = i.ToArray();
                                traceData = TraceData.Cleanup(traceData);

                                var trace = new SingleTrace(transition, traceData);
                                traces.Add(trace);
                            }

                        }


                        dataFile.SetTraces(traces);
                        dataFile.FileName = fileName;
                        dataFile.SampleName = fileName;
                    }
                    else
                        return null;
                }
            }
            if (dataFile.Traces.Count() > 0)
                return dataFile;
            else
                return null;
        }
        /// <summary>
        /// Reads an MU text export with MUTextDataHandler. CreateDataFile only sends a .TXT file
        /// here when the MU format check accepts it.
        /// </summary>
        private async Task<DataFile> CreateDataFileFromGCMS_MU_convert(string filename, CancellationToken cToken)
        {
            DataFile dataFile = null;
            var muTextDataHandler = new MUTextDataHandler();

            try
            {
                using (FileStream fs = new FileStream(filename, FileMode.Open))
                {
                    // As with Shimadzu text, an ArgumentException leaves dataFile null.
                    dataFile = await muTextDataHandler.CreateDataFromTextFileAsync(fs, cToken, true, false);
                }
            }
            catch (ArgumentException)
            {
            }

            return dataFile;
        }

        /// <summary>
        /// Shows the about window modally, owned by the main window so it stays on top of it.
        /// </summary>
        private void ShowAboutBox_Click(object sender, RoutedEventArgs e)
        {
            var aboutWindow = new AboutWindow();
            aboutWindow.Owner = this;
            aboutWindow.ShowDialog();
        }

        /// <summary>
        /// On Return, text that parses as a double in the current culture is kept and selected.
        /// Otherwise it is replaced by the current value in fixed-point format, such as "1.00" for
        /// 1.0 in a culture with two decimal digits.
        /// </summary>
        private void sciexCycleTimeLowerLimit_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                double v;
                if (double.TryParse(((TextBox)sender).Text, out v))
                {
                    ((TextBox)sender).SelectAll();
                }
                else
                {
                    ((TextBox)sender).Text = sciexCycleTimeLowerLimit.ToString("F");
                    ((TextBox)sender).SelectAll();
                }

            }
        }
        /// <summary>
        /// Same check for the smoothing width: invalid text is replaced by the current width, such
        /// as "1.20".
        /// </summary>
        private void sciexSmoothingWidth_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                double v;
                if (double.TryParse(((TextBox)sender).Text, out v))
                {
                    ((TextBox)sender).SelectAll();
                }
                else
                {
                    ((TextBox)sender).Text = sciexSmoothingWidth.ToString("F");
                    ((TextBox)sender).SelectAll();
                }

            }
        }
        /// <summary>
        /// Same check with an integer parse: invalid text is replaced by the current count, such as
        /// "2".
        /// </summary>
        private void sciexSmoothingRepetition_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                int v;
                if (int.TryParse(((TextBox)sender).Text, out v))
                {
                    ((TextBox)sender).SelectAll();
                }
                else
                {
                    ((TextBox)sender).Text = sciexSmoothingRepetition.ToString("D");
                    ((TextBox)sender).SelectAll();
                }
            }
        }


        /// <summary>
        /// The first click into an unfocused text box focuses it and selects all its text. Marking
        /// the event handled stops that click from placing the caret and clearing the selection.
        /// Once the box has focus, clicks behave normally.
        /// </summary>
        private void TextBox_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            var textbox = ((TextBox)sender);
            if (textbox.IsFocused) return;

            e.Handled = true;
            textbox.Focus();
            textbox.SelectAll();
        }

    }
    
    

}
