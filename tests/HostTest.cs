using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using CamBam.CAD;
using CamBam.Geom;
using CamBam.UI;
using CurvedSurfacePlugin;
using CurvedSurfacePlugin.Properties;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CurvedSurfacePlugin.Tests
{
  /// <summary>
  /// Plays the host around each test: a new window and drawing, Params and the stored settings at
  /// their defaults, the plug-in loaded, and every modal window answered.
  /// </summary>
  public abstract class HostTest
  {
    static readonly Dictionary<FieldInfo, object> defaults = typeof(Params).GetFields(BindingFlags.Static | BindingFlags.Public).ToDictionary(f => f, f => f.GetValue(null));

    protected readonly CamBamUI ui;
    protected readonly CADFile file;
    // The texts of the message boxes shown, in order.
    protected readonly List<string> messages = new List<string>();
    protected bool dialogOpened, dialogStayedOpen;

    protected HostTest()
    {
      foreach (KeyValuePair<FieldInfo, object> field in defaults)
      {
        field.Key.SetValue(null, field.Value);
      }
      Settings.Default.Reset();
      ui = new CamBamUI();
      file = ui.ActiveView.CADFile;
      file.Filename = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".cb");
      CurvedSurface.InitPlugin(ui);
    }

    /// <summary>
    /// Selects the entities and clicks the plug-in's command; fill sets the dialog's fields, and
    /// Generate is pressed unless fill closes the dialog itself.
    /// </summary>
    protected void Run(Action<CurvedSurfaceUI> fill, params object[] selection)
    {
      ((CADView)ui.ActiveView).Select(selection);
      dialogOpened = dialogStayedOpen = false;
      Timer timer = new Timer();
      timer.Interval = 20;
      timer.Tick += delegate
      {
        foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
        {
          if (form is CurvedSurfaceUI && !dialogOpened)
          {
            dialogOpened = true;
            fill((CurvedSurfaceUI)form);
            // Generate runs outside the tick, so that the tick can answer its message boxes.
            form.BeginInvoke(new Action(() =>
            {
              if (form.DialogResult == DialogResult.None)
              {
                ((Button)Find(form, "generate")).PerformClick();
              }
              dialogStayedOpen = form.DialogResult == DialogResult.None;
              form.Close();
            }));
          }
          else if (form.Modal && !(form is CurvedSurfaceUI))
          {
            FieldInfo text = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
            messages.Add(text == null ? form.Text : (string)text.GetValue(form));
            form.Close();
          }
        }
      };
      timer.Start();
      ui.Menus.mnuPlugins.DropDownItems[0].PerformClick();
      timer.Dispose();
    }

    protected void Run(params object[] selection)
    {
      Run(dialog => { }, selection);
    }

    protected static Control Find(Control form, string name)
    {
      return form.Controls.Find(name, true).Single();
    }

    // Sets the dialog's fields: name, value pairs; a bool ticks a box, an int picks from a list.
    protected static Action<CurvedSurfaceUI> Set(params object[] fields)
    {
      return dialog =>
      {
        for (int i = 0; i < fields.Length; i += 2)
        {
          Control control = Find(dialog, (string)fields[i]);
          if (control is CheckBox)
          {
            ((CheckBox)control).Checked = (bool)fields[i + 1];
          }
          else if (control is ComboBox)
          {
            ((ComboBox)control).SelectedIndex = (int)fields[i + 1];
          }
          else
          {
            control.Text = Convert.ToString(fields[i + 1]);
          }
        }
      };
    }

    protected Layer Layer(string name)
    {
      return file.Layers.Single(layer => layer.Name == name);
    }

    protected List<Polyline> Passes(string name)
    {
      return Layer(name).Entities.Cast<Polyline>().ToList();
    }

    protected static Line Line(double x1, double y1, double x2, double y2)
    {
      Line line = new Line();
      line.Points.Add(new Point3F(x1, y1, 0));
      line.Points.Add(new Point3F(x2, y2, 0));
      return line;
    }

    // A polyline through x, y, z triples.
    protected static Polyline Poly(params double[] xyz)
    {
      Polyline p = new Polyline();
      for (int i = 0; i < xyz.Length; i += 3)
      {
        p.Add(xyz[i], xyz[i + 1], xyz[i + 2]);
      }
      return p;
    }

    protected static Circle Circle(double x, double y, double r)
    {
      Circle circle = new Circle();
      circle.Center = new Point3F(x, y, 0);
      circle.Radius = r;
      return circle;
    }

    protected static Arc Arc(double x, double y, double r, double start, double sweep)
    {
      Arc arc = new Arc();
      arc.Point = new Point3F(x, y, 0);
      arc.Radius = r;
      arc.Start = start;
      arc.Sweep = sweep;
      return arc;
    }

    protected static T Tagged<T>(T entity) where T : Entity
    {
      entity.Tag = "Path";
      return entity;
    }

    protected static Point3F Last(Polyline p)
    {
      return p.Points[p.Points.Count - 1].Point;
    }
  }
}
