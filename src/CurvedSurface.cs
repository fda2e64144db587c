/*
 * Adds a plugin menu entry to CamBam that opens a curved-surface dialog for the current selection.
 * Before the dialog opens, supported open shapes are turned into arc-free polylines, the profile
 * and the shape tagged "Path" are identified, and the selection is sorted into an integer type
 * code. Settings move between the persisted application settings and the static Params fields.
 * They are loaded once, when the plugin starts, and saved after each dialog closes, so Params
 * holds the stored values whenever the dialog is shown.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using CamBam.UI;
using CamBam.Geom;
using CamBam.CAD;
using CamBam.Values;
using CamBam.Util;

namespace CurvedSurfacePlugin
{
    public class CurvedSurface
    {
        public CurvedSurface(){}

     public static void InitPlugin(CamBamUI ui)
    {
      ToolStripMenuItem toolMnu = new ToolStripMenuItem();
          toolMnu.Text = "Curved Surface Generator";
      toolMnu.Click += new System.EventHandler(CurvedSurface_Click);
      ui.Menus.mnuPlugins.DropDownItems.Add(toolMnu);
      // Loads settings at startup so Params is filled before the first click. The bool result is
      // ignored, so after a load failure Params keeps whatever values it already had.
      getSettings();
    }
        
    public static void CurvedSurface_Click(object source, EventArgs ev)
    {
      ICADView _view = CamBamUI.MainUI.ActiveView;
      int lineCount = 0;
      int circleCount = 0;
      int arcCount = 0;
      // Type codes: -2 means the selection could not be classified and a warning is shown, -1
      // means nothing was selected and an empty dialog opens, 0 is one straight line, 1 a circle,
      // 2 an arc, and 3 a multi-segment profile or a profile plus path.
      int suppliedType = -2;
      // Of the last profile seen: 1 means a single straight segment.
      int segmentCount = 0;
      int errorDetected = 0;
      string Tag1 = "", Tag2 = "";
      object suppliedPath = null;
      CurvedSurfaceUI cs;

      object[] selected = _view.SelectedEntities;
      
      // Raising the error flag stops the dialog from opening; the loop and the tag checks are
      // skipped.
      if (selected.Length > 2)
      {
        MessageBox.Show(TextTranslation.Translate("You cannot selected more than two geometric objects."), TextTranslation.Translate("Warning..."), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
        errorDetected = 1;
      }
      else
      {
        // Each line, spline, point list or polyline is replaced in the array by a Polyline, so
        // later code and the dialog deal with one open-shape type. Circles and arcs stay as they
        // are and are only counted.
        for (int i = 0; i < selected.Length; i++)
        {

          if (selected[i] is Line)
          {
            // Only the first two points of the line are used.
            Point3F[] lns = ((Line)selected[i]).Points.ToArray();
            Polyline p = new Polyline();
            p.Add(lns[0].X, lns[0].Y, lns[0].Z);
            p.Add(lns[1].X, lns[1].Y, lns[1].Z);
            p.Tag = ((Line)selected[i]).Tag;
            lineCount++;
            segmentCount = 1;
            selected[i] = p;
          }
          else if (selected[i] is Spline)
          {
            Spline spline = (Spline)selected[i];
            // The transform is applied to the points and then reset, so it is not applied a second
            // time; this changes the selected spline itself.
            spline.ApplyTransformation();
            spline.Transform.SetIdentity();
            Polyline[] pline = spline.ConvertToPolylines(true);
            // Only the first converted polyline is kept, and its arc segments are replaced by
            // straight ones within 0.01.
            Polyline p = pline[0].RemoveArcs(0.01);
            p.Tag = spline.Tag;
            p.ID = spline.ID;
            selected[i] = p;
            // Here segmentCount is taken from the converted polyline before RemoveArcs, unlike in
            // the polyline branch.
            segmentCount = pline[0].NumSegments;
            lineCount++;
          }
          else if (selected[i] is PointList)
          {
            Point3F[] lns = ((PointList)selected[i]).Points.ToArray();
            Polyline p = new Polyline();
            // Z is forced to 0. With a single point, the second point becomes the origin, so a
            // point list holding (3,4) gives the segment (3,4,0) to (0,0,0).
            p.Add(lns[0].X, lns[0].Y, 0);
            if (lns.Length > 1)
            {
              p.Add(lns[1].X, lns[1].Y, 0);
            }
            else
            {
              p.Add(0, 0, 0);
            }
            p.Tag = ((PointList)selected[i]).Tag;
            selected[i] = p;
            lineCount++;
            segmentCount = 1;
          }
          else if (selected[i] is Polyline)
          {
            ((Polyline)selected[i]).ApplyTransformation();
            ((Polyline)selected[i]).Transform.SetIdentity();
            Polyline p1 = ((Polyline)selected[i]).RemoveArcs(0.01);
            // Counted after arcs are removed: a 3-point polyline, or a bulged segment, gives 2 or
            // more segments, so it is treated as a multi-segment profile (type 3).
            segmentCount = p1.Points.Count - 1;
            // Repeats the apply-and-reset on the arc-free copy, so the copy carries no leftover
            // transform.
            p1.ApplyTransformation();
            p1.Transform.SetIdentity();
            p1.Tag = ((Polyline)selected[i]).Tag;
            p1.ID = ((Polyline)selected[i]).ID;
            selected[i] = p1;
            // Setting type 3 here is also repeated by the classification below when this polyline
            // is the only shape selected.
            if (segmentCount > 1)
            {
              suppliedType = 3;
            }
            lineCount++;
          }
          else if (selected[i] is Circle)
          {
            circleCount++;
          }
          else if (selected[i] is Arc)
          {
            arcCount++;
            Arc arc =  (Arc) selected[i];
            // A negative sweep is made positive by moving the start, so the arc keeps its span:
            // start 90 with sweep -30 becomes start 60 with sweep 30. The selected arc is changed
            // in place.
            if (arc.Sweep < 0)
            {
              arc.Start += arc.Sweep;
              arc.Sweep = -arc.Sweep;
            }
          }
        }
      }
      if (selected.Length == 1)
      {
        Tag1 = ((Entity)selected[0]).Tag;
        Tag2 = "";
      }
      else if (selected.Length == 2)
      {
        Tag1 = ((Entity)selected[0]).Tag;
        Tag2 = ((Entity)selected[1]).Tag;
        // The path is the shape tagged "Path". If the first shape has that tag, the two are
        // swapped so the profile is always at index 0 and the path at index 1. If both shapes
        // carry the tag, the first one is the path.
        if (Tag1 != null && Tag1.Equals("Path"))
        {
          suppliedPath = selected[0];
          selected[0] = selected[1];
          selected[1] = suppliedPath;
        }
        else if (Tag2 != null && Tag2.Equals("Path"))
        {
          suppliedPath = selected[1];
        }
        else
        {
          MessageBox.Show(TextTranslation.Translate("WARNING: One of the selected shapes must be declared as the Path"));
          errorDetected = 1;
        }
        // A null path, left by a missing tag, also fails this test. Lines, splines and point lists
        // have already become Polylines, so any of them can serve as the path.
        if (!(suppliedPath is Polyline || suppliedPath is Arc || suppliedPath is Circle))
        {
          errorDetected = 1;
        }
      }
      if (errorDetected == 0)
      {
        // segmentCount belongs to the last shape converted. For example, one line plus a circle
        // path gives lineCount 1 and circleCount 1, so type 3. Two circles match no branch, so the
        // type stays -2 and the warning appears.
        if (lineCount == 1 && circleCount == 0 && arcCount == 0 )
        {
          if(segmentCount == 1)
          {
            suppliedType = 0;
          }
          else
          {
            suppliedType = 3;
          }
        }
        else if (lineCount == 0 && circleCount == 1 && arcCount == 0 )
        {
          suppliedType = 1;
        }
        else if (lineCount == 0 && circleCount == 0 && arcCount == 1)
        {
          suppliedType = 2;
        }
        else if (lineCount == 0 && circleCount == 0 && arcCount == 0)
        {
          suppliedType = -1;
        }
        else if (lineCount == 1 && circleCount == 1)
        {
          suppliedType = 3;
        }
        else if (lineCount == 1 && arcCount == 1)
        {
          suppliedType = 3;
        }
        else if (lineCount == 2)
        {
          suppliedType = 3;
        }

        // The profile is always selected[0]. suppliedPath is null when only one shape is selected.
        if (suppliedType >= 0)
        {
          cs = new CurvedSurfaceUI(suppliedType, selected[0], suppliedPath );
        }
        else if (suppliedType == -1)
        {
          cs = new CurvedSurfaceUI();
        }
        else
        {
          MessageBox.Show(TextTranslation.Translate("WARNING: You must select just one Polyline, Line, Circle or Arc"), TextTranslation.Translate("Curved Surface"), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
          return;
        }
        // The dialog opens modally at the position stored in Params. The settings are saved only
        // after it has closed and been disposed, so any Params values changed in the dialog are
        // persisted.
        cs.DesktopLocation = new Point(Params.formXpos, Params.formYpos);
        cs.ShowDialog();
        cs.Dispose();
        saveSettings();
       }
    }

    /// <summary>
    /// Copies every stored setting into Params unless restoreDefaults was saved as true. In that
    /// case Params keeps the values it already holds.
    /// </summary>
    private static bool getSettings()
    {
      try
      {
        Params.restoreDefaults = Properties.Settings.Default.restoreDefaults;
        if (!Params.restoreDefaults)
        {
          Params.type = Properties.Settings.Default.type;
          Params.seedType = Properties.Settings.Default.seedType;
          Params.outputFileType = Properties.Settings.Default.outputFileType;
          Params.currentUnits = Properties.Settings.Default.currentUnits;
          Params.accuracy = Properties.Settings.Default.accuracy;
          Params.targetDepth = Properties.Settings.Default.targetDepth;
          Params.depthIncrement = Properties.Settings.Default.depthIncrement;
          Params.stepover = Properties.Settings.Default.stepover;
          Params.stepoverFinishing = Properties.Settings.Default.stepoverFinishing;
          Params.roundTrip = Properties.Settings.Default.roundTrip;
          Params.toolDiameter = Properties.Settings.Default.toolDiameter;
          Params.fromAngle = Properties.Settings.Default.fromAngle;
          Params.width = Properties.Settings.Default.width;
          Params.toAngle = Properties.Settings.Default.toAngle;
          Params.cutSection = Properties.Settings.Default.cutSection;
          Params.toolType = Properties.Settings.Default.toolType;
          Params.insideEdge = Properties.Settings.Default.insideEdge;
          Params.finalCutOnly = Properties.Settings.Default.finalCutOnly;
          Params.addMOP = Properties.Settings.Default.addMOP;
          Params.createCode = Properties.Settings.Default.createCode;
          Params.showStats = Properties.Settings.Default.showStats;
          Params.pathName = Properties.Settings.Default.pathName;
        }
        // Cleared so a request to restore defaults takes effect for one load only. The next save
        // writes false unless the request is made again.
        Params.restoreDefaults = false;
      }
      catch (Exception)
      {
        // Fields copied before the exception keep their loaded values, and the rest keep their
        // earlier ones.
        MessageBox.Show(TextTranslation.Translate("ERROR loading Settings, defaults will be used."));
        return false;
      }
      return true;
    }

    private static void saveSettings()
    {
      try
      {
        // Writes all Params fields back, including restoreDefaults, which getSettings reads first
        // on the next start.
        Properties.Settings.Default.type = Params.type;
        Properties.Settings.Default.seedType = Params.seedType;
        Properties.Settings.Default.outputFileType = Params.outputFileType;
        Properties.Settings.Default.currentUnits = Params.currentUnits;
        Properties.Settings.Default.accuracy = Params.accuracy;
        Properties.Settings.Default.targetDepth = Params.targetDepth;
        Properties.Settings.Default.depthIncrement = Params.depthIncrement;
        Properties.Settings.Default.stepover = Params.stepover;
        Properties.Settings.Default.stepoverFinishing = Params.stepoverFinishing;
        Properties.Settings.Default.roundTrip = Params.roundTrip;
        Properties.Settings.Default.toolDiameter = Params.toolDiameter;
        Properties.Settings.Default.fromAngle = Params.fromAngle;
        Properties.Settings.Default.toAngle = Params.toAngle;
        Properties.Settings.Default.width = Params.width;
        Properties.Settings.Default.cutSection = Params.cutSection;
        Properties.Settings.Default.toolType = Params.toolType;
        Properties.Settings.Default.insideEdge = Params.insideEdge;
        Properties.Settings.Default.finalCutOnly = Params.finalCutOnly;
        Properties.Settings.Default.addMOP = Params.addMOP;
        Properties.Settings.Default.createCode = Params.createCode;
        Properties.Settings.Default.showStats = Params.showStats;
        Properties.Settings.Default.restoreDefaults = Params.restoreDefaults;
        Properties.Settings.Default.pathName = Params.pathName;
        Properties.Settings.Default.Save();
      }
      catch (Exception)
      {
        MessageBox.Show(TextTranslation.Translate("ERROR saving Settings."));
      }
      // Shown even when saving failed, because this check is outside the try block.
      if (Params.restoreDefaults)
      {
        MessageBox.Show(TextTranslation.Translate("You will need to restart CamBam to apply the default settings."));
      }
    }
  }
}
