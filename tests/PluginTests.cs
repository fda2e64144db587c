/*
 * Drives the plug-in through HostTest.Run and checks what it leaves in Params, in the stored
 * settings and in the collected message texts. The look action records the dialog's surface kind
 * and its seven coordinate fields, then cancels, so no surface is generated. Settings tests change
 * Params after a run, reload the stored settings and load the plug-in into a new host to see which
 * values come back.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using CamBam.CAD;
using CamBam.Geom;
using CamBam.UI;
using CurvedSurfacePlugin.Properties;
using Xunit;

namespace CurvedSurfacePlugin.Tests
{
  // Loading, selection and settings: the plug-in as the host joins it.
  public class PluginTests : HostTest
  {
    /// <summary>
    /// The surfaceType list's selected index as the last dialog opened with it.
    /// </summary>
    int surfaceType;
    /// <summary>
    /// px1, py1, px2, py2, radius, fromAngle, toAngle in that order, so Take(4) gives the two end
    /// points.
    /// </summary>
    double[] fields;

    // Notes what the dialog opened with and cancels it.
    void look(CurvedSurfaceUI dialog)
    {
      surfaceType = ((ComboBox)Find(dialog, "surfaceType")).SelectedIndex;
      // Double.Parse uses the current culture, so the fields' text must parse in it.
      fields = new[] { "px1", "py1", "px2", "py2", "radius", "fromAngle", "toAngle" }.Select(name => Double.Parse(Find(dialog, name).Text)).ToArray();
      ((Button)Find(dialog, "cancel")).PerformClick();
    }

    [Fact]
    public void LoadingRegistersTheCommandAndLoadsStoredSettings()
    {
      // Saved before the new host loads the plug-in, so the 7 can only reach Params from the
      // stored settings.
      Settings.Default.stepover = 7;
      Settings.Default.Save();
      CamBamUI host = new CamBamUI();
      CurvedSurface.InitPlugin(host);
      // Single holds because this host's menu gets only this load's item; the base constructor's
      // load went to another host.
      Assert.Equal("Curved Surface Generator", host.Menus.mnuPlugins.DropDownItems.Cast<ToolStripItem>().Single().Text);
      Assert.Equal(7, Params.stepover);
    }

    [Fact]
    public void SelectionOpensTheDialogWithItsKind()
    {
      Run(look, Line(1, 2, 11, 7));
      // Both indices are compared as doubles so one array holds them: a line is seed 0 and surface
      // 0.
      Assert.Equal(new double[] { 0, 0 }, new double[] { Params.seedType, surfaceType });
      Assert.Equal(new double[] { 1, 2, 11, 7 }, fields.Take(4));

      Run(look, Circle(1, 2, 5));
      Assert.Equal(new double[] { 1, 2 }, new double[] { Params.seedType, surfaceType });
      // The second point is the centre moved by the radius along X: 1 + 5 = 6.
      Assert.Equal(new double[] { 1, 2, 6, 2, 5, 0, 360 }, fields);

      // A clockwise arc is swept counter-clockwise: from 30 to 90 degrees.
      Run(look, Arc(0, 0, 10, 90, -60));
      Assert.Equal(new double[] { 2, 2 }, new double[] { Params.seedType, surfaceType });
      // Start 90 and sweep -60 give 30 to 90 degrees; the second point sits at 30 degrees: 10·cos
      // 30 ≈ 8.660254038, 10·sin 30 = 5.
      Assert.Equal(new double[] { 0, 0, 8.660254038, 5, 10, 30, 90 }, fields.Select(f => Math.Round(f, 9)));

      Polyline profile = Poly(0, 0, 1, 5, 0, -2, 10, 3, 1);
      Run(look, profile);
      Assert.Equal(new double[] { 3, 5 }, new double[] { Params.seedType, surfaceType });
      Assert.Equal(new double[] { 0, 0, 10, 3 }, fields.Take(4));
      // The target depth is the profile's lowest Z, -2.
      Assert.Equal(-2, Params.targetDepth);
      Assert.Equal(3, Params.surfacePolyline.Points.Count);
      Assert.Null(Params.pathToFollow);

      // A single bulged segment is a curved profile, not a straight line.
      Polyline bulged = new Polyline();
      bulged.Add(0, 0, 0, 1);
      bulged.Add(10, 0, 0);
      Run(look, bulged);
      Assert.Equal(new double[] { 3, 5 }, new double[] { Params.seedType, surfaceType });

      Spline spline = new Spline();
      spline.Points.AddRange(new[] { new Point3F(0, 0, 0), new Point3F(5, 0, -1), new Point3F(9, 0, 0) });
      Run(look, spline);
      Assert.Equal(3, Params.seedType);
      Assert.Equal(9, Params.surfacePolyline.Points[2].Point.X);

      PointList points = new PointList();
      points.Points.AddRange(new[] { new Point3F(3, 4, 9), new Point3F(6, 8, 9) });
      Run(look, points);
      Assert.Equal(0, Params.seedType);
      Assert.Equal(new double[] { 3, 4, 6, 8 }, fields.Take(4));

      // With nothing selected the seed kind is -1 and the dialog still opens.
      Run(look);
      Assert.Equal(new double[] { -1, 0 }, new double[] { Params.seedType, surfaceType });

      // The path may come first or second.
      Circle circle = Tagged(Circle(0, 0, 20));
      Run(look, circle, Poly(15, 0, 1, 20, 0, -2, 25, 0, 1));
      // The path circle supplies radius 20 and 0 to 360 degrees; the profile's end X values 15 and
      // 25 become X1 and X2.
      Assert.Equal(new double[] { 3, 5, 15, 0, 25, 0, 20, 0, 360 }, new double[] { Params.seedType, surfaceType }.Concat(fields));
      Assert.Same(circle, Params.pathToFollow);
      PointList path = Tagged(new PointList());
      path.Points.AddRange(new[] { new Point3F(0, 0, 0), new Point3F(0, 30, 0) });
      Run(look, Poly(15, 0, 1, 20, 0, -2, 25, 0, 1), path);
      // The tagged point list becomes a polyline whose length is its 30 unit span.
      Assert.Equal(30, ((Polyline)Params.pathToFollow).GetPerimeter());
      Assert.Equal(15, Params.surfacePolyline.FirstPoint.X);
      Assert.Empty(messages);
    }

    [Fact]
    public void SelectionThatNoKindFitsWarnsAndOpensNothing()
    {
      Run(look, Line(0, 0, 1, 0), Line(0, 1, 1, 1), Tagged(Line(0, 2, 1, 2)));
      Run(look, Line(0, 0, 1, 0), Circle(0, 0, 5));
      Run(look, Circle(0, 0, 3), Tagged(Circle(0, 0, 5)));
      Assert.False(dialogOpened);
      // Each of the three runs shows one warning, in run order, and none opens the dialog.
      Assert.Equal(new[] { "You cannot selected more than two geometric objects.", "WARNING: One of the selected shapes must be declared as the Path", "WARNING: You must select just one Polyline, Line, Circle or Arc" }, messages);
    }

    [Fact]
    public void SettingsChosenInOneRunAreBackAfterTheNextLoad()
    {
      Run(Set("stepover", 7, "toolType", 1, "roundTrip", false, "width", 2), Line(0, 0, 10, 0));
      Params.stepover = 3;
      Params.toolType = 0;
      Params.roundTrip = true;
      // Reload drops the Params changes above; only what the run saved can bring 7, 1 and false
      // back.
      Settings.Default.Reload();
      CurvedSurface.InitPlugin(new CamBamUI());
      Assert.Equal(new object[] { 7.0, 1, false }, new object[] { Params.stepover, Params.toolType, Params.roundTrip });
    }

    [Fact]
    public void RestoreDefaultsMakesTheNextLoadKeepTheDefaults()
    {
      Run(Set("stepover", 7, "restoreDefaults", true, "width", 2), Line(0, 0, 10, 0));
      Assert.Equal("You will need to restart CamBam to apply the default settings.", messages.Single());
      Params.stepover = 3;
      Settings.Default.Reload();
      CurvedSurface.InitPlugin(new CamBamUI());
      // The 3 set after the run survives the load, so the stored 7 was not applied, and the flag
      // itself reads false afterwards.
      Assert.Equal(3, Params.stepover);
      Assert.False(Params.restoreDefaults);
    }
  }
}
