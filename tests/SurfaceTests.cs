using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CamBam.CAD;
using CamBam.CAM;
using CamBam.Geom;
using Xunit;

namespace CurvedSurfacePlugin.Tests
{
  // The surfaces that Generate fills a new layer with, and the rules they rest on. Most runs use
  // the V-cutter, which the passes are not compensated for.
  public class SurfaceTests : HostTest
  {
    static bool onCircle(Point3F p, double cx, double cz, double r)
    {
      return Math.Abs((p.X - cx) * (p.X - cx) + (p.Z - cz) * (p.Z - cz) - r * r) < 1e-6;
    }

    static Point3F deepest(Polyline p)
    {
      return points(p).OrderBy(point => point.Z).First();
    }

    // The points, rounded to 9 decimals.
    static IEnumerable<Point3F> points(Polyline p)
    {
      return p.Points.Select(item => new Point3F(Math.Round(item.Point.X, 9), Math.Round(item.Point.Y, 9), Math.Round(item.Point.Z, 9)));
    }

    [Fact]
    public void HalfPipeFromALine()
    {
      Run(Set("width", 4, "targetDepth", -2, "stepover", 2, "toolType", 2), Line(0, 0, 10, 0));
      List<Polyline> passes = Passes("New Layer");
      // A roughing depth three stepovers wide, then the surface one finishing stepover apart: each
      // pass on the circle from the crest at X1 down to the target depth at X2 (radius 26).
      Assert.Equal(8, passes.Count);
      for (int i = 0; i < 5; i++)
      {
        Polyline pass = passes[3 + i];
        Assert.All(points(pass), p => Assert.True(p.Y == i && onCircle(p, 0, -26, 26)));
        Assert.Contains(new Point3F(0, i, 0), points(pass));
        Assert.Equal(new Point3F(10, i, -2), deepest(pass));
      }
    }

    [Theory]
    [InlineData(0, 5.0, 7.25)]
    [InlineData(1, 10.0, 26.0)]
    [InlineData(2, 0.0, 26.0)]
    public void EllipseForEachCutSection(int section, double centre, double radius)
    {
      Run(Set("surfaceType", 1, "cutSection", section, "targetDepth", -2, "toolType", 2), Line(0, 0, 10, 0));
      Polyline pass = Passes("New Layer").Last();
      // Between the plunge and the lift, the last pass follows the circle whose lowest point is the
      // target depth: about the middle for the entire ellipse, about X2 or X1 for a half.
      Assert.All(points(pass).Skip(1).Take(pass.Points.Count - 2), p => Assert.True(onCircle(p, centre, radius - 2, radius)));
      Assert.Equal(new[] { 0.0, 10.0 }, new[] { points(pass).Min(p => p.X), points(pass).Max(p => p.X) });
      Assert.InRange(deepest(pass).Z, -2, -1.95);
      Assert.InRange(deepest(pass).X, centre - 1, centre + 1);
    }

    [Theory]
    [InlineData(false, 0.0, 360.0, 28)]
    [InlineData(true, 30.0, 90.0, 8)]
    public void AngularHalfPipeFromACircleOrAnArc(bool arc, double from, double to, int count)
    {
      Run(Set("targetDepth", -2, "stepover", 5, "stepoverFinishing", 5, "toolType", 2), arc ? (object)Arc(0, 0, 10, 90, -60) : Circle(0, 0, 10));
      List<Polyline> passes = Passes("New Layer");
      Assert.Equal(count, passes.Count);
      // Each pass runs out from the centre; its outer end stays within the angles.
      List<Point3F> outer = passes.Select(pass => points(pass).OrderBy(p => p.X * p.X + p.Y * p.Y).Last()).ToList();
      Assert.All(outer, p => Assert.InRange((Math.Atan2(p.Y, p.X) * 180 / Math.PI + 360) % 360, from - 1e-9, to + 1e-9));
      Assert.All(outer, p => Assert.Equal(10, Math.Sqrt(p.X * p.X + p.Y * p.Y), 9));
      Assert.Equal(Math.Cos(from * Math.PI / 180) * 10, outer[0].X, 9);
      Assert.Equal(Math.Sin(to * Math.PI / 180) * 10, outer.Last().Y, 9);
      Assert.Equal(-2, outer.Last().Z, 9);
    }

    [Fact]
    public void RadialEllipseFromAnArc()
    {
      Run(Set("surfaceType", 3, "targetDepth", -2, "stepover", 5, "stepoverFinishing", 5, "toolType", 2), Arc(0, 0, 10, 0, 90));
      Polyline pass = Passes("New Layer").Last();
      // From the target depth at the centre up to the rim, along the radius at the last angle.
      Assert.Equal(new Point3F(0, 0, -2), deepest(pass));
      Assert.Equal(new Point3F(0, 10, 0), points(pass).Last());
      Assert.All(points(pass).Skip(1), p => Assert.True(p.X == 0 && onCircle(new Point3F(p.Y, 0, p.Z), 0, 24, 26)));
    }

    [Fact]
    public void WedgeFromALine()
    {
      Run(Set("surfaceType", 4, "width", 2, "targetDepth", -2, "stepover", 2, "toolType", 2), Line(0, 0, 10, 0));
      List<Polyline> passes = Passes("New Layer");
      // A ramp down to X2 whose length grows with depth.
      Assert.Equal(5, passes.Count);
      Assert.Equal(new[] { new Point3F(5, 0, 0), new Point3F(10, 0, -1) }, points(passes[0]));
      Assert.Equal(new[] { new Point3F(0, 2, 0), new Point3F(10, 2, -2) }, points(passes[4]));
    }

    [Fact]
    public void ProfileSweptAlongItsVector()
    {
      Run(Set("width", 2, "stepover", 1, "depthIncrement", 2, "toolType", 2), Poly(0, 0, 1, 5, 0, -2, 10, 0, 1));
      List<Polyline> passes = Passes("New Layer");
      // The part below the stock, cut where the profile crosses Z = 0, stepped across the width.
      Assert.Equal(3, passes.Count);
      for (int i = 0; i < 3; i++)
      {
        Assert.Equal(new[] { 1.667, i, 0, 5, i, -2, 8.333, i, 0 }, points(passes[i]).OrderBy(p => p.X).SelectMany(p => new[] { Math.Round(p.X, 3), p.Y, p.Z }));
      }

      // A vertical step's slope is its rise over zeroError (accuracy / 100000), as at the ends,
      // averaged with the neighbouring one: the flat end mill's Z compensation is r times that.
      Run(Set("width", 0, "depthIncrement", 5, "toolType", 1), Poly(0, 0, 1, 4, 0, -1, 4, 0, -3, 10, 0, 1));
      Polyline pass = Passes("New Layer 1").Single();
      Assert.Equal(-1 - 2.5 * (0.5 + 2 / 5e-6) / 2, pass.Points[1].Point.Z, 1e-3);
      Assert.Equal(-3 - 2.5 * (2 / 5e-6 - 4 / 6.0) / 2, pass.Points[2].Point.Z, 1e-3);
    }

    [Fact]
    public void ProfileSweptAlongAPolylinePath()
    {
      Run(Set("stepover", 5, "depthIncrement", 2, "toolType", 2), Poly(0, 0, 1, 5, 0, -2, 10, 0, 1), Tagged(Line(5, 0, 5, 20)));
      List<Polyline> passes = Passes("New Layer");
      // The cross-section is carried a stepover at a time along the path, up to just short of its end.
      Assert.Equal(new[] { 0, 5, 10, 15, 19.99 }, passes.Select(p => Math.Round(deepest(p).Y, 6)));
      Assert.All(passes, p => Assert.Equal(new[] { 1.667, 5, 8.333 }, points(p).Select(q => Math.Round(q.X, 3)).OrderBy(x => x)));
    }

    [Theory]
    [InlineData(true, 5)]
    [InlineData(false, 14)]
    public void ProfileSweptAlongACircleOrArcPath(bool arc, int count)
    {
      Run(Set("stepover", 10, "depthIncrement", 2, "toolType", 2), Tagged(arc ? (Entity)Arc(0, 0, 20, 0, 90) : Circle(0, 0, 20)), Poly(15, 0, 1, 20, 0, -2, 25, 0, 1));
      List<Polyline> passes = Passes("New Layer");
      Assert.Equal(count, passes.Count);
      // Each pass keeps the profile's distances from the centre.
      Assert.All(passes, pass => Assert.Equal(new[] { 16.667, 20, 23.333 }, points(pass).Select(p => Math.Round(Math.Sqrt(p.X * p.X + p.Y * p.Y), 3)).OrderBy(r => r)));
      if (arc)
      {
        Assert.Equal(new Point3F(20, 0, -2), deepest(passes[0]));
        Assert.Equal(new Point3F(0, 20, -2), deepest(passes.Last()));
      }
    }

    [Fact]
    public void MachiningOperationsAndGCode()
    {
      Run(Set("width", 2, "targetDepth", -2, "addMOP", true, "createCode", true), Line(0, 0, 10, 0));
      Run(Set("addMOP", true, "createCode", true), Line(0, 0, 10, 0));
      List<MOPEngrave> mops = file.ActivePart.MachineOps.Cast<MOPEngrave>().ToList();
      Assert.Equal(new[] { "Engrave New Layer", "Engrave New Layer 1" }, mops.Select(mop => mop.Name));
      Assert.Equal(new object[] { "engrave", 5.0, ToolProfiles.BallNose, 0.0, 0.0, OptimisationModes.None }, new object[] { mops[0].Style, mops[0].ToolDiameter.Value, mops[0].ToolProfile.Value, mops[0].TargetDepth.Value, mops[0].DepthIncrement.Value, mops[0].OptimisationMode.Value });
      // Both operations: a rapid move to each pass, a feed move through the rest, then the end.
      List<Polyline> passes = Passes("New Layer").Concat(Passes("New Layer 1")).ToList();
      string[] gcode = File.ReadAllLines(Path.ChangeExtension(file.Filename, ".nc"));
      Assert.Equal(passes.Sum(p => p.Points.Count) + 1, gcode.Length);
      Assert.Equal(passes.Count, gcode.Count(line => line.StartsWith("G0 ")));
      Assert.Equal("M30", gcode.Last());
    }

    [Fact]
    public void ShowStatsCountsPassesAndCuts()
    {
      Run(Set("width", 4, "targetDepth", -2, "stepover", 2, "showStats", true), Line(0, 0, 10, 0));
      Assert.Equal(8, Passes("New Layer").Count);
      Assert.Equal("2 passes, 3 roughing cuts, 5 finishing cuts", messages.Single());
    }

    [Theory]
    [InlineData("targetDepth", "-20", "WARNING - TargetDepth of -20 is too large for geometry size of 10")]
    [InlineData("stepover", "abc", "WARNING - Stepover is not a number.")]
    public void ValuesThatDoNotFitGenerateNothing(string field, string value, string warning)
    {
      Run(Set(field, value), Line(0, 0, 10, 0));
      Assert.True(dialogStayedOpen);
      Assert.Equal(warning, messages.Single());
      Assert.Single(file.Layers);
    }

    [Fact]
    public void SegmentLimitCountsTheSegmentsOfAPass()
    {
      Run(Set("targetDepth", -2, "accuracy", 0.002, "toolType", 2), Line(0, 0, 10, 0));
      int segments = Passes("New Layer").Last().NumSegments;
      Assert.InRange(segments, 5000, Params.maxSegments);
      // Half the accuracy needs twice the segments, past the limit.
      Run(Set("accuracy", 0.001), Line(0, 0, 10, 0));
      Assert.True(dialogStayedOpen);
      Assert.Equal(2, file.Layers.Count);
      string count = messages.Single().Split(new[] { " of ", " exceeds" }, StringSplitOptions.None)[2];
      Assert.InRange(Double.Parse(count), 2 * segments - 2, 2 * segments + 2);
    }

    [Fact]
    public void LayerNameInUseGetsTheNextNumber()
    {
      for (int i = 0; i < 3; i++)
      {
        Run(Set("layerName", "Cut", "width", 1), Line(0, 0, 10, 0));
      }
      Assert.Equal(new[] { "Layer1", "Cut", "Cut 1", "Cut 2" }, file.Layers.Select(layer => layer.Name));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void RoundTripReversesEverySecondPass(bool roundTrip)
    {
      Run(Set("roundTrip", roundTrip, "width", 1, "stepover", 1, "targetDepth", -2, "toolType", 2), Line(0, 0, 10, 0));
      List<Polyline> passes = Passes("New Layer");
      Assert.Equal(4, passes.Count);
      Assert.All(passes.Select((p, i) => (p.FirstPoint.X < Last(p).X) == (!roundTrip || i % 2 == 0)), Assert.True);
    }

    [Fact]
    public void FinalCutOnlyMakesOnePassAtTheTargetDepth()
    {
      Run(Set("finalCutOnly", true, "width", 2, "targetDepth", -2, "toolType", 2), Line(0, 0, 10, 0));
      List<Polyline> passes = Passes("New Layer");
      Assert.Equal(3, passes.Count);
      Assert.All(passes, p => Assert.Equal(-2, deepest(p).Z));
      Assert.Equal("", Layer("New Layer").Tag);

      // Round trip off on a profile: the layer carries its count of reference polylines.
      Run(Set("finalCutOnly", true, "roundTrip", false, "width", 0), Poly(0, 0, 1, 5, 0, -2, 10, 0, 1, 15, 0, -3, 20, 0, 1));
      Assert.Equal(2, Passes("New Layer 1").Count);
      Assert.Equal("CSnrt:2", Layer("New Layer 1").Tag);
    }

    [Theory]
    [InlineData(0, ToolProfiles.BallNose, 10.5, 11.5, -2.5, -2.05)]
    [InlineData(1, ToolProfiles.EndMill, 12.5, 12.5, -2.0, -2.0)]
    [InlineData(2, ToolProfiles.VCutter, 10.0, 10.0, -2.0, -2.0)]
    public void ToolTypesCompensateDifferently(int toolType, ToolProfiles profile, double minX, double maxX, double minZ, double maxZ)
    {
      Run(Set("toolType", toolType, "targetDepth", -2, "addMOP", true), Line(0, 0, 10, 0));
      // Where the surface reaches the target depth at X2: the ball's centre moves out and down
      // along the slope, the flat end mill's a half diameter out, the V-cutter's tip stays.
      Point3F end = Last(Passes("New Layer").Last());
      Assert.InRange(end.X, minX, maxX);
      Assert.InRange(end.Z, minZ, maxZ);
      Assert.Equal(profile, ((MOPEngrave)file.ActivePart.MachineOps.Single()).ToolProfile.Value);
    }
  }
}
