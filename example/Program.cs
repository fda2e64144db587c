/*
 * Builds a host window, turns each command-line argument into an entity on the drawing's active
 * layer, selects all of them, hands the window to the plug-in and runs it until it is closed.
 * After that it prints each layer with its entity count and polyline end points, each engrave
 * operation with its settings, and whether a G-code file appeared. Output goes to the console only
 * after Application.Run returns.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using CamBam.CAD;
using CamBam.CAM;
using CamBam.Geom;
using CamBam.UI;
using CurvedSurfacePlugin;

namespace Example
{
  /// <summary>
  /// Does the host's part: makes its window, puts the entities given on the command line into the
  /// drawing and selects them, loads the plug-in and runs the window. The stand-in draws nothing,
  /// so the drawing is printed when the window closes.
  /// Each argument is one entity: line:x1,y1,x2,y2  circle:cx,cy,r  arc:cx,cy,r,start,sweep
  /// polyline:x,y,z,...  spline:x,y,z,...  points:x,y,z,...; a leading path: tags it Path.
  /// </summary>
  static class Program
  {
    [STAThread]
    static void Main(string[] args)
    {
      // The view's drawing receives every parsed entity; CADFile.Add places each one on whichever
      // layer is active, which is the initial layer here.
      CamBamUI ui = new CamBamUI();
      CADFile file = ui.ActiveView.CADFile;
      // Kept as plain objects because Select is handed an object array built from this list.
      List<object> entities = new List<object>();
      foreach (string arg in args)
      {
        // An unknown kind or a malformed number throws here, so the window never opens.
        Entity entity = parse(arg);
        file.Add(entity);
        entities.Add(entity);
      }
      ((CADView)ui.ActiveView).Select(entities.ToArray());
      // Named after the drawing, so the default file name Untitled.cb gives Untitled.nc.
      string gcode = Path.ChangeExtension(file.Filename, ".nc");
      // Removing any earlier file means the existence check at the end only reports G-code written
      // during this run; deleting a missing file is not an error.
      File.Delete(gcode);

      CurvedSurface.InitPlugin(ui);
      // Blocks until the window closes; everything below reads the drawing as the plug-in left it.
      Application.Run(ui);

      foreach (Layer layer in file.Layers)
      {
        Console.WriteLine("layer {0} tag '{1}': {2} entities", layer.Name, layer.Tag, layer.Entities.Count);
        foreach (Polyline p in layer.Entities.OfType<Polyline>())
        {
          Console.WriteLine("  polyline {0} points from {1} to {2}", p.Points.Count, show(p.FirstPoint), show(p.Points[p.Points.Count - 1].Point));
        }
      }
      // ActivePart stays null until something calls EnsureActivePart, so without it there are no
      // operations to list.
      if (file.ActivePart != null)
      {
        foreach (MOPEngrave mop in file.ActivePart.MachineOps.OfType<MOPEngrave>())
        {
          Console.WriteLine("operation {0}: style {1}, tool diameter {2}, tool profile {3}, target depth {4}, depth increment {5}", mop.Name, mop.Style, mop.ToolDiameter.Value, mop.ToolProfile.Value, mop.TargetDepth.Value, mop.DepthIncrement.Value);
        }
      }
      // Only true if something wrote the file after the delete above.
      if (File.Exists(gcode))
      {
        Console.WriteLine("G-code written to {0}", gcode);
      }
    }

    /// <summary>
    /// Splits on colons: an optional leading path, then the kind, then the numbers in the last
    /// part. For example, path:polyline:0,0,0,10,0,-1 gives isPath true, kind polyline and two
    /// points (0,0,0) and (10,0,-1).
    /// </summary>
    static Entity parse(string arg)
    {
      string[] parts = arg.Split(':');
      bool isPath = parts[0] == "path";
      string kind = parts[isPath ? 1 : 0];
      // Invariant culture makes 1.5 parse the same whatever the machine's locale; any text that is
      // not a number throws FormatException.
      double[] n = parts[parts.Length - 1].Split(',').Select(s => Double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
      Entity entity;
      if (kind == "line")
      {
        Line line = new Line();
        line.Points.Add(new Point3F(n[0], n[1], 0));
        line.Points.Add(new Point3F(n[2], n[3], 0));
        entity = line;
      }
      else if (kind == "circle")
      {
        Circle circle = new Circle();
        circle.Center = new Point3F(n[0], n[1], 0);
        circle.Radius = n[2];
        entity = circle;
      }
      else if (kind == "arc")
      {
        Arc arc = new Arc();
        // Start and Sweep are taken in degrees.
        arc.Point = new Point3F(n[0], n[1], 0);
        arc.Radius = n[2];
        arc.Start = n[3];
        arc.Sweep = n[4];
        entity = arc;
      }
      else
      {
        List<Point3F> points = new List<Point3F>();
        // Reads the numbers in threes; a trailing one or two are ignored, so seven numbers give
        // two points and drop the seventh.
        for (int i = 0; i + 2 < n.Length; i += 3)
        {
          points.Add(new Point3F(n[i], n[i + 1], n[i + 2]));
        }
        if (kind == "polyline")
        {
          Polyline polyline = new Polyline();
          points.ForEach(polyline.Add);
          entity = polyline;
        }
        else if (kind == "spline")
        {
          Spline spline = new Spline();
          spline.Points.AddRange(points);
          entity = spline;
        }
        else if (kind == "points")
        {
          PointList list = new PointList();
          list.Points.AddRange(points);
          entity = list;
        }
        else
        {
          throw new ArgumentException("unknown entity: " + arg);
        }
      }
      if (isPath)
      {
        // Only the tag marks a path; the geometry is the same as for an untagged entity.
        entity.Tag = "Path";
      }
      return entity;
    }

    static string show(Point3F p)
    {
      // At most three decimals and a dot separator, whatever the locale.
      return String.Format(CultureInfo.InvariantCulture, "({0:0.###}, {1:0.###}, {2:0.###})", p.X, p.Y, p.Z);
    }
  }
}
