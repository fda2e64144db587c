using System.Xml.Serialization;
using CamBam.CAD;
using CamBam.Geom;
using CamBam.UI;

namespace CurvedSurfacePlugin
{
    /// <summary>
    /// Settings are static and shared across the add-in, so a value set by one dialog or run stays
    /// in place for the next until it is changed or reset.
    /// </summary>
    internal static class Params
    {
        // Form Parameters, in document Units
        // First Tab
        public static double px1 = 0.0;
        public static double py1 = 0.0;
        public static double px2 = 0.0;
        public static double py2 = 0.0;
        /// <summary>
        /// Geometry values on this tab are in document units, so they follow currentUnits rather
        /// than a fixed unit.
        /// </summary>
        public static double radius = 0.0;
        public static double surfaceRadius = 0.0;

        // Global
        public static bool debug = false;
        public static string version = "2.0.4.0";
        /// <summary>
        /// -1 serves as the "not chosen" value; seedType starts the same way.
        /// </summary>
        public static int type = -1;
        public static int seedType = -1;
        public static string layerName = "New Layer";
        public static int outputFileType = 0; // MPF file
        public static int currentUnits = 0;
        public static double accuracy = 0.5; // this also sets the smallest segment size

        // Second Tab
        public static double targetDepth = -1; // -1 will output code for the entire sphere. >0 will only output code to a certain depth
        public static double depthIncrement = 1;
        public static double stepover = 3;
        public static double stepoverFinishing = 1;
        public static bool roundTrip = true;
        public static double toolDiameter = 5;

        // Third Tab
        public static double fromAngle = 0; // From/To angles in degrees
        public static double toAngle = 360;
        public static int cutSection = 0; // 0=entire sphere, 1=hemisphere top, 2=below hemisphere
        public static double pz1 = 0;
        public static double pz2 = 0;
        public static double cx = 0;
        public static double cy = 0;
        public static double width = 0;

        // Fourth Tab
        public static Polyline surfacePolyline = null;
        public static object pathToFollow = null;
        public static string pathName = "";
        public static int pathID = 0;

        // Fifth Tab
        public static string settingsPath = "CurvedSurfacePluginSettings.config";
        public static int toolType = 0; // 0=Ball, 1=Flat, 2=V-cutter
        public static bool insideEdge = false;  // false=the path is the center of the sphere. true=the path is on the edge of the sphere.
        public static bool finalCutOnly = false;
        public static bool addMOP = false;
        public static bool createCode = false;
        public static bool showStats = false;
        public static int maxSegments = 10000; // maximum number of line segments before we give up
        public static double maxToolSizeRatio = 1.0; // Use this to limit the tool critical size

        // Sets the overall position of the form executing the calculations
        public static int formXpos = 100;
        public static int formYpos = 100;

        // Constants
        public static double concaveError = 0.0001;
        /// <summary>
        /// Tolerance for treating a value as zero; being ten times coarser than concaveError, the
        /// two are not interchangeable.
        /// </summary>
        public static double zeroError = 0.001;

        /// <summary>
        /// Starts at zero and counts the reference planes used in a cut, so it needs resetting
        /// between cuts.
        /// </summary>
        public static int numRefPolys = 0; // # of reference planes used in cut

        public static Layer activeLayer = null;
        public static bool activeLayerIsCS = false;

        // XML Data Tags
        public static string nrtTag = "CSnrt";

        public static bool restoreDefaults = false;

        // This is the numeric output format for MPF files or codeLines
        public static string intFormat = "{0:0}";
        /// <summary>
        /// Composite format for non-integer values: always at least one decimal and at most five,
        /// trailing zeros dropped, so 2.5 prints as "2.5", 3 as "3.0" and 1.234567 as "1.23457".
        /// </summary>
        public static string doubleFormat = "{0:0.0####}";
    }
}
