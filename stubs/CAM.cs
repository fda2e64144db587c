// A stand-in for the host's API (CamBam.CAM): machining operations and the G-code they write.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using CamBam.CAD;
using CamBam.UI;
using CamBam.Values;

namespace CamBam.CAM
{
  public enum ToolProfiles
  {
    EndMill = 1,
    BallNose = 2,
    VCutter = 4
  }

  public enum OptimisationModes
  {
    None
  }

  public class MachineOp
  {
    public string Name { get; set; }
  }

  public class MachineOps : List<MachineOp>
  {
  }

  // The part whose machining operations the drawing holds.
  public class CAMPart
  {
    public MachineOps MachineOps { get; } = new MachineOps();
  }

  public class MOPEngrave : MachineOp
  {
    internal readonly Entity[] Entities;

    public string Style { get; set; }
    public CBValue<double> ToolDiameter { get; set; }
    public CBValue<double> DepthIncrement { get; set; }
    public CBValue<double> TargetDepth { get; set; }
    public CBValue<ToolProfiles> ToolProfile { get; set; }
    public CBValue<OptimisationModes> OptimisationMode { get; set; }

    public MOPEngrave(CADFile file, Entity[] entities)
    {
      Entities = entities;
    }
  }

  public static class CAMUtils
  {
    /// <summary>
    /// Writes the active part's engrave operations to the drawing's file name with the extension
    /// .nc: for each polyline a rapid move to its first point and feed moves through the rest.
    /// </summary>
    public static void GenerateGCodeOutput(ICADView view)
    {
      CADFile file = view.CADFile;
      using (StreamWriter writer = new StreamWriter(Path.ChangeExtension(file.Filename, ".nc")))
      {
        foreach (MachineOp op in file.ActivePart.MachineOps)
        {
          if (!(op is MOPEngrave))
          {
            continue;
          }
          foreach (Entity entity in ((MOPEngrave)op).Entities)
          {
            if (!(entity is Polyline))
            {
              continue;
            }
            string move = "G0";
            foreach (PolylineItem item in ((Polyline)entity).Points)
            {
              writer.WriteLine(String.Format(CultureInfo.InvariantCulture, "{0} X{1:0.####} Y{2:0.####} Z{3:0.####}", move, item.Point.X, item.Point.Y, item.Point.Z));
              move = "G1";
            }
          }
        }
        writer.WriteLine("M30");
      }
    }
  }
}
