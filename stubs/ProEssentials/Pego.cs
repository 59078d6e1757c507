// Stand-in for the ProEssentials chart control (Gigasoft.ProEssentials.Pego), which no package
// registry serves. It keeps the settings and values it is given and draws nothing more than an
// empty control.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Gigasoft.ProEssentials.Enums;
using Gigasoft.ProEssentials.EventArg;

namespace Gigasoft.ProEssentials
{
    public class Pego : Control
    {
        private static readonly Dictionary<IntPtr, Pego> charts = new Dictionary<IntPtr, Pego>();
        private static int lastHandle;

        public delegate void DataHotSpotEventHandler(object sender, DataHotSpotEventArgs e);

        public event DataHotSpotEventHandler PeDataHotSpot;
        public event EventHandler PeZoomIn;
        public event EventHandler PeZoomOut;

        public Pego()
        {
            lock (charts)
            {
                // HObject here is the next value of a counter shared by every chart, not a handle
                // made by the library. It means something only to this stub's Api, which finds the
                // chart again through ChartOf.
                PeSpecial = new SpecialGroup { HObject = new IntPtr(++lastHandle) };
                charts[PeSpecial.HObject] = this;
            }
            PeFunction = new FunctionGroup(this);
        }

        public FunctionGroup PeFunction { get; }
        public ConfigureGroup PeConfigure { get; } = new ConfigureGroup();
        public PlotGroup PePlot { get; } = new PlotGroup();
        public DataGroup PeData { get; } = new DataGroup();
        public StringGroup PeString { get; } = new StringGroup();
        public UserInterfaceGroup PeUserInterface { get; } = new UserInterfaceGroup();
        public TableGroup PeTable { get; } = new TableGroup();
        public GridGroup PeGrid { get; } = new GridGroup();
        public SpecialGroup PeSpecial { get; }
        public ColorGroup PeColor { get; } = new ColorGroup();
        public FontGroup PeFont { get; } = new FontGroup();
        public AnnotationGroup PeAnnotation { get; } = new AnnotationGroup();
        public LegendGroup PeLegend { get; } = new LegendGroup();

        /// <summary>
        /// Values handed in through Api.PEvsetW, by property id, in the order they came.
        /// </summary>
        public Dictionary<int, List<object>> PropertyValues { get; } = new Dictionary<int, List<object>>();

        internal static Pego ChartOf(IntPtr hObject)
        {
            lock (charts)
            {
                Pego chart;
                return charts.TryGetValue(hObject, out chart) ? chart : null;
            }
        }

        protected override void Dispose(bool disposing)
        {
            lock (charts)
            {
                // Once the chart is removed, ChartOf returns null for its handle, so later
                // Api.PEvsetW calls for it are dropped.
                charts.Remove(PeSpecial.HObject);
            }
            base.Dispose(disposing);
        }

        public class FunctionGroup
        {
            private readonly Pego owner;
            internal FunctionGroup(Pego owner) { this.owner = owner; }
            public void Reset() { owner.PropertyValues.Clear(); }
            /// <summary>
            /// Reinitialize and ReinitializeResetImage only ask for a repaint of the empty control
            /// here. In the library they rebuild the chart from the properties and data set so far.
            /// </summary>
            public void Reinitialize() { owner.Invalidate(); }
            public void ReinitializeResetImage() { owner.Invalidate(); }
            public void UndoZoom() { owner.PeZoomOut?.Invoke(owner, EventArgs.Empty); }
        }

        public class ConfigureGroup
        {
            public bool PrepareImages { get; set; }
            public bool CacheBmp { get; set; }
            public int ImageAdjustTop { get; set; }
            public int ImageAdjustRight { get; set; }
            public int ImageAdjustBottom { get; set; }
            public RenderEngine RenderEngine { get; set; }
            public bool AntiAliasText { get; set; }
            public TextShadows TextShadows { get; set; }
        }

        public class PlotGroup
        {
            public DataShadows DataShadows { get; set; }
            public bool MarkDataPoints { get; set; }
            public GraphPlottingMethod Method { get; set; }
            public PlotOption Option { get; } = new PlotOption();
            public PlotAllow Allow { get; } = new PlotAllow();
        }

        public class PlotOption
        {
            public bool NullDataGaps { get; set; }
        }

        public class PlotAllow
        {
            public bool StackedData { get; set; }
            public bool Histogram { get; set; }
            public bool Point { get; set; }
            public bool Spline { get; set; }
            public bool PointsPlusSpline { get; set; }
            public bool PointsPlusLine { get; set; }
            public bool BestFitCurve { get; set; }
            public bool BestFitCurveGraphed { get; set; }
            public bool BestFitLine { get; set; }
            public bool BestFitLineGraphed { get; set; }
        }

        public class DataGroup
        {
            public int Subsets { get; set; }
            public int Points { get; set; }
            public double NullDataValue { get; set; }
            public bool AutoScaleData { get; set; }
            public int ScaleForYData { get; set; }
            public DataPrecision Precision { get; set; }
        }

        public class StringGroup
        {
            public Indexed<string> PointLabels { get; } = new Indexed<string>();
            public string MainTitle { get; set; }
            public string SubTitle { get; set; }
            public string XAxisLabel { get; set; }
            public string YAxisLabel { get; set; }
        }

        public class UserInterfaceGroup
        {
            public ScrollbarSettings Scrollbar { get; } = new ScrollbarSettings();
            public DialogSettings Dialog { get; } = new DialogSettings();
            public AllowSettings Allow { get; } = new AllowSettings();
            public HotSpotSettings HotSpot { get; } = new HotSpotSettings();
            public MenuSettings Menu { get; } = new MenuSettings();
            public CursorSettings Cursor { get; } = new CursorSettings();
        }

        public class ScrollbarSettings
        {
            public int PointsToGraph { get; set; }
            public PointsToGraphInit PointsToGraphInit { get; set; }
        }

        public class DialogSettings
        {
            public bool PointsToGraph { get; set; }
            public bool Subsets { get; set; }
            public bool Points { get; set; }
            public bool Style { get; set; }
            public bool Font { get; set; }
        }

        public class AllowSettings
        {
            public bool FocalRect { get; set; }
            public AllowZooming Zooming { get; set; }
            public ZoomStyle ZoomStyle { get; set; }
        }

        public class HotSpotSettings
        {
            public bool Data { get; set; }
        }

        public class MenuSettings
        {
            public bool AnnotationControl { get; set; }
            public MenuControl BorderType { get; set; }
            public MenuControl ComparisonsAsNormal { get; set; }
            public MenuControl DataPrecision { get; set; }
            public MenuControl DataShadow { get; set; }
            public MenuControl ShowLegend { get; set; }
            public MenuControl LegendLocation { get; set; }
            public MenuControl Help { get; set; }
            public MenuControl ForceVerticalPoints { get; set; }
            public MenuControl GraphPlusTable { get; set; }
            public MenuControl GridBands { get; set; }
            public MenuControl GridInFront { get; set; }
            public MenuControl MultiAxisStyle { get; set; }
        }

        public class CursorSettings
        {
            public CursorMode Mode { get; set; }
            public int Point { get; set; }
        }

        public class TableGroup
        {
            public GraphPlusTable Show { get; set; }
        }

        public class GridGroup
        {
            public GridConfigure Configure { get; } = new GridConfigure();
            public GridLineControl LineControl { get; set; }
        }

        public class GridConfigure
        {
            public ScaleControl YAxisScaleControl { get; set; }
            public ManualScaleControl ManualScaleControlY { get; set; }
            public double ManualMinY { get; set; }
            public double ManualMaxY { get; set; }
            public string ManualMaxDataString { get; set; }
            public string ManualMaxPointLabel { get; set; }
        }

        public class SpecialGroup
        {
            public IntPtr HObject { get; internal set; }
        }

        public class ColorGroup
        {
            public bool BitmapGradientMode { get; set; }
            public QuickStyle QuickStyle { get; set; }
            public Indexed<Color> SubsetColors { get; } = new Indexed<Color>();
        }

        public class FontGroup
        {
            public bool Fixed { get; set; }
            public FontSize FontSize { get; set; }
        }

        public class AnnotationGroup
        {
            public bool Show { get; set; }
            public bool InFront { get; set; }
            public LineAnnotations Line { get; } = new LineAnnotations();
        }

        public class LineAnnotations
        {
            public Indexed<LineAnnotationType> YAxisType { get; } = new Indexed<LineAnnotationType>();
            public Indexed<Color> YAxisColor { get; } = new Indexed<Color>();
            public Indexed<double> YAxis { get; } = new Indexed<double>();
            public Indexed<string> YAxisText { get; } = new Indexed<string>();
        }

        public class LegendGroup
        {
            public bool Show { get; set; }
        }

        /// <summary>
        /// An array-like property: any index may be set, and an unset index reads as the default.
        /// </summary>
        public class Indexed<T>
        {
            private readonly Dictionary<int, T> values = new Dictionary<int, T>();

            public T this[int index]
            {
                get { T v; return values.TryGetValue(index, out v) ? v : default(T); }
                set { values[index] = value; }
            }
        }
    }

    public static class Api
    {
        public static void PEvsetW(IntPtr hObject, int property, float[] values, int count)
        {
            Keep(hObject, property, values, count);
        }

        public static void PEvsetW(IntPtr hObject, int property, string value, int count)
        {
            Keep(hObject, property, new[] { value }, count);
        }

        /// <summary>
        /// Values are only stored against their property id and never drawn. A handle that names no
        /// live chart is dropped here without any error. At most count values are taken, and fewer
        /// if the array is shorter, so PEvsetW(h, 5, new float[3], 10) keeps three.
        /// </summary>
        private static void Keep<T>(IntPtr hObject, int property, T[] values, int count)
        {
            Pego chart = Pego.ChartOf(hObject);
            if (chart == null)
                return;
            List<object> kept;
            if (!chart.PropertyValues.TryGetValue(property, out kept))
                chart.PropertyValues[property] = kept = new List<object>();
            for (int i = 0; i < count && i < values.Length; i++)
                kept.Add(values[i]);
        }
    }
}

namespace Gigasoft.ProEssentials.EventArg
{
    public class DataHotSpotEventArgs : System.EventArgs
    {
        public int PointIndex { get; set; }
    }
}

namespace Gigasoft.ProEssentials.Enums
{
    public enum DataShadows { None, Shadows }
    public enum GridLineControl { None, Both }
    public enum DataPrecision { NoDecimals, OneDecimal, TwoDecimals }
    public enum PointsToGraphInit { First, Last }
    public enum GraphPlusTable { GraphOnly, TableOnly, Both }
    public enum GraphPlottingMethod { Line, Point }
    public enum ScaleControl { Normal, Log }
    public enum ManualScaleControl { None, MinMax }
    public enum QuickStyle { LightNoBorder, DarkNoBorder }
    public enum LineAnnotationType { ThinSolid, Dash }
    public enum RenderEngine { Gdi, GdiPlus }
    public enum TextShadows { NoShadows, Shadows }
    public enum FontSize { Medium, Large }
    public enum AllowZooming { None, HorzAndVert }
    public enum ZoomStyle { Ro2Not, Transparent }
    public enum MenuControl { Show, Hide }
    public enum CursorMode { NoCursor, Point }
}
