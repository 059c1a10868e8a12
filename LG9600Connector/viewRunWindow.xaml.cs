/*
 * Code-behind for the run window. Button clicks are forwarded to the vmRunWindow held in
 * DataContext. The Loaded handler gives that view-model a reference to this window and binds the
 * temperature plot. Closing asks for confirmation before the run is stopped and completed.
 * UpdateSampleGraphs rebuilds the raw-data plot from the view-model's RawData, drawing one
 * coloured line per visible detector and checked sample, and runs again whenever a sample checkbox
 * is clicked. Every handler casts DataContext to vmRunWindow, so any other DataContext makes the
 * cast throw.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Microsoft.Research.DynamicDataDisplay.DataSources;

namespace LG9600Connector
{
    /// <summary>
    /// Interaction logic for viewRunWindow.xaml
    /// </summary>
    public partial class viewRunWindow
    {
        public viewRunWindow()
        {
            InitializeComponent();
        }

        #region Закрытие окна
        private void btnStop_OnClick(object sender, RoutedEventArgs e)
        {
            // Close raises the Closing event, so stopping through this button still goes through
            // the confirmation in ViewRunWindow_OnClosing.
            this.Close();
        }
        #endregion
        #region Переход на следующую стадию
        private void SkipStage_OnClick(object sender, RoutedEventArgs e)
        {
            ((vmRunWindow)DataContext).SkipStage();
        }
        #endregion
        #region Добавление цикла
        private void PlusCycle_OnClick(object sender, RoutedEventArgs e)
        {
            ((vmRunWindow)DataContext).PlusCycle();
        }
        #endregion
        #region Убавление цикла
        private void MinusCycle_OnClick(object sender, RoutedEventArgs e)
        {
            ((vmRunWindow)DataContext).MinusCycle();
        }
        #endregion
        #region Отрисовка окна
        private void ViewRunWindow_OnLoaded(object sender, RoutedEventArgs e)
        {
            ((vmRunWindow)DataContext).RunWindow = this;
            // The temperature series is bound here, once, when the window loads, and both plot
            // legends are hidden from the start.
            TempGraph.DataSource = ((vmRunWindow)DataContext).TempTime;
            TempPlotter.LegendVisible = false;
            RawPlotter.LegendVisible = false;
        }
        #endregion
        #region Закрываем окно
        private void ViewRunWindow_OnClosing(object sender, CancelEventArgs e)
        {
            // A failed stop is shown by StopRun and the run is still completed. An exception from
            // the dialog or the completion is shown and logged, and the window stays open, so the
            // run can be completed again.
            try
            {
                MessageBoxResult result =
                     System.Windows.MessageBox.Show("Возобновить задачу после остановки прибора будет невозможно. Вы уверены, что хотите остановить постановку? ",
                          "Line-Gene 9600", MessageBoxButton.YesNo, MessageBoxImage.Exclamation);
                if (result == MessageBoxResult.Yes)
                {
                    ((vmRunWindow)DataContext).StopRun();
                    ((vmRunWindow)DataContext).CompleteRun();
                }
                else
                {
                    // Answering No cancels the close, so the window stays open and the run is
                    // neither stopped nor completed.
                    e.Cancel = true;
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(" Ошибка :" + ex.Message + "\n Подробно: " + ex.StackTrace);
                ((vmRunWindow)DataContext).Logger.Log(" ERROR stopping or completing run! Message:" + ex.Message);
                e.Cancel = true;
            }
        }
        #endregion

        /// <summary>
        /// Removes the current sample lines from the raw plot and redraws them from RawData, which
        /// is keyed by detector name and then by sample number. A line is drawn only when its
        /// sample is checked and its detector's visibility flag is set.
        /// </summary>
        public void UpdateSampleGraphs()
        {
            // Locking on the window makes concurrent calls wait for each other, so one rebuild
            // cannot remove lines while another is adding them.
            lock (this)
            {
                // The start time is taken inside the lock, so the logged total excludes any time
                // spent waiting for another rebuild.
                var startTime = DateTime.Now;

                // ToArray takes a snapshot because removing children while enumerating the live
                // collection would throw; only line and marker graphs are removed, so other
                // plotter children stay.
                foreach (var element in RawPlotter.Children.ToArray())
                {
                    if (element is Microsoft.Research.DynamicDataDisplay.LineGraph ||
                        element is Microsoft.Research.DynamicDataDisplay.MarkerPointsGraph)
                    {
                        RawPlotter.Children.Remove(element);
                    }
                }

                ((vmRunWindow)DataContext).Logger.Log(" Cleared graphs. ");

                foreach (var detector in ((vmRunWindow)DataContext).RawData.Keys)
                {
                    foreach (var snum in ((vmRunWindow)DataContext).RawData[detector].Keys)
                    {
                        // Single throws unless exactly one sample's Description equals the
                        // position string for this sample number, and that aborts the rest of the
                        // rebuild.
                        if (
                            ((vmRunWindow)DataContext).Samples.Single(
                                o => o.Description == ((vmRunWindow)DataContext).GetStringPosition(snum)).IsChecked)
                        {

                            // Detector names are upper-cased before matching, so "fam" is drawn
                            // like "FAM"; a name with no case draws nothing. Inside the loop,
                            // continue skips to the next sample number rather than just leaving
                            // the switch.
                            switch (detector.ToUpper())
                            {
                                case "FAM":
                                    if (!((vmRunWindow)DataContext).FAMVisible)
                                        continue;
                                    RawPlotter.AddLineGraph(((vmRunWindow)DataContext).RawData[detector][snum], Colors.Green);
                                    break;
                                case "HEX":
                                    if (!((vmRunWindow)DataContext).HEXVisible)
                                        continue;
                                    RawPlotter.AddLineGraph(((vmRunWindow)DataContext).RawData[detector][snum], Colors.Yellow);
                                    break;
                                case "ROX":
                                    if (!((vmRunWindow)DataContext).ROXVisible)
                                        continue;
                                    RawPlotter.AddLineGraph(((vmRunWindow)DataContext).RawData[detector][snum], Colors.Orange);
                                    break;
                                case "CY5":
                                    if (!((vmRunWindow)DataContext).CY5Visible)
                                        continue;
                                    RawPlotter.AddLineGraph(((vmRunWindow)DataContext).RawData[detector][snum], Colors.Red);
                                    break;
                                case "LCRED":
                                    if (!((vmRunWindow) DataContext).LCREDVisible)
                                        continue;
                                    RawPlotter.AddLineGraph(((vmRunWindow) DataContext).RawData[detector][snum], Colors.DarkRed);
                                    break;
                                case "CY5.5":
                                    if (((vmRunWindow)DataContext).LCREDVisible)
                                        RawPlotter.AddLineGraph(((vmRunWindow)DataContext).RawData[detector][snum], Colors.DarkRed);
                                    break;
                            }
                        }
                    }
                }

                RawPlotter.LegendVisible = false;
                
                ((vmRunWindow)DataContext).Logger.Log(" Added lines on graphs. ");
                ((vmRunWindow)DataContext).Logger.Log(" Total time of updating graphs: " + (DateTime.Now - startTime).TotalSeconds + " s.");
            }
        }
        #region Обработка клика по чек-боксу в таблице образцов
        private void cbSample_OnClick(object sender, RoutedEventArgs e)
        {
            // Any exception from UpdateSamples or the redraw is swallowed without being shown or
            // logged, so the plot may be left holding only the lines added before the failure.
            try
            {
                ((vmRunWindow)DataContext).UpdateSamples();
                UpdateSampleGraphs();
            }
            catch
            {
                return;
            }
        }
        #endregion
    }
}
