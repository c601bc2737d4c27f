/*
 * Draws a small column chart of seven randomly generated values and returns it as PNG bytes in a
 * memory stream. GenerateChart takes the values from GetPrices and builds a 110 by 90 pixel chart
 * with a transparent background. The chart has one column series and one chart area, which the
 * series refers to by name, and is then rendered to the stream. The built Chart also stays in the
 * chart property until the next call replaces it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.UI.DataVisualization.Charting;
using System.Web.UI.WebControls;
using System.Drawing;

namespace DaltaVik.CustomerUI.Domain
{
    public class MIFChart
    {
        /// <summary>
        /// Seeded from the clock once per instance, so two instances created within the same tick
        /// produce the same values.
        /// </summary>
        private Random r = new Random((int)DateTime.Now.Ticks);
        public Chart chart { get; set; }

        public MemoryStream GenerateChart()
        {
            // ToList draws every random value once, before any chart object is built.
            List<Price> prices = GetPrices().ToList();

            // Create chart and set size
            chart = new Chart();
            chart.BackColor = Color.Transparent;
            chart.BorderSkin.SkinStyle = BorderSkinStyle.None;
            chart.BorderlineDashStyle = ChartDashStyle.Solid;
            chart.Palette = ChartColorPalette.None;
            chart.BorderlineWidth = 0;
            chart.Width = Unit.Pixel(110);
            chart.Height = Unit.Pixel(90);

            //  Create and add the series to the chart
            Series series = new Series("Series1");
            // The series is tied to its area by this name, which must equal the ChartArea created
            // below.
            series.ChartArea = "ca1";
            series.ChartType = SeriesChartType.Column;
            series.BorderColor = Color.FromArgb(180, 26, 59, 105);

            foreach (Price price in prices)
            {
                series.Points.Add( new DataPoint{ AxisLabel = price.Model, YValues = new[] { price.Count }});
            }

            chart.Series.Add(series);

            // Criate and add the chart area to the chart
            var chartarea = new ChartArea("ca1");
            chartarea.BackColor = Color.Transparent;
            chartarea.AxisY.IsMarginVisible = false;
            chartarea.AxisY.IsInterlaced = false;
            chartarea.AxisY.MajorGrid.LineColor = Color.Transparent;
            chartarea.AxisX.IsInterlaced = false;
            chartarea.AxisX.IsMarginVisible = false;
            chartarea.AxisX.MajorGrid.LineColor = Color.Transparent;
            chart.ChartAreas.Add(chartarea);

            //  Save image to a stream
            MemoryStream chartStream = new MemoryStream();
            chart.SaveImage(chartStream, ChartImageFormat.Png);
            // Rewinds to the start so the caller reads the whole image rather than an empty
            // remainder.
            chartStream.Seek(0, SeekOrigin.Begin);
            return chartStream;
        }

        private IEnumerable<Price> GetPrices()
        {
            // Yields "Model 1" through "Model 7"; Random.Next excludes its upper bound, so counts
            // run from 5 to 29.
            for (int i = 1; i < 8; i++)
            yield return new Price { Model = "Model " + i, Count = r.Next(5, 30)};
        }
    }

    /// <summary>
    /// Holds one bar of the chart: Model is the x-axis label and Count the column height, typed
    /// double to fit DataPoint.YValues.
    /// </summary>
    public class Price
    {
        public string Model { get; set; }
        public double Count { get; set; }
    }

}
