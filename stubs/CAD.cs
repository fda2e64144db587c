// A stand-in for the host's API (CamBam.CAD): the drawing, its layers and the entities that the
// plug-in reads and writes. Geometry is computed for real; nothing is drawn.
using System;
using System.Collections.Generic;
using CamBam.CAM;
using CamBam.Geom;

namespace CamBam.CAD
{
  public abstract class Entity
  {
    public string Tag { get; set; }
    public int ID { get; set; }
    public Matrix4x4F Transform { get; private set; } = new Matrix4x4F();

    // Moves the entity's points by its Transform; the Transform itself is left as it is.
    public abstract void ApplyTransformation();

    public virtual Entity Clone()
    {
      Entity copy = (Entity)MemberwiseClone();
      copy.Transform = Transform.Copy();
      return copy;
    }

    protected void Move(List<Point3F> points)
    {
      for (int i = 0; i < points.Count; i++)
      {
        points[i] = Transform.Apply(points[i]);
      }
    }
  }

  public class Line : Entity
  {
    public List<Point3F> Points { get; } = new List<Point3F>();

    public override void ApplyTransformation()
    {
      Move(Points);
    }
  }

  public class PointList : Entity
  {
    public List<Point3F> Points { get; } = new List<Point3F>();

    public override void ApplyTransformation()
    {
      Move(Points);
    }
  }

  /// <summary>
  /// The stand-in's spline keeps its points and converts to one polyline through them.
  /// </summary>
  public class Spline : Entity
  {
    public List<Point3F> Points { get; } = new List<Point3F>();

    public override void ApplyTransformation()
    {
      Move(Points);
    }

    public Polyline[] ConvertToPolylines(bool flatten)
    {
      Polyline p = new Polyline();
      foreach (Point3F point in Points)
      {
        p.Add(point);
      }
      return new Polyline[] { p };
    }
  }

  public class Circle : Entity
  {
    public Point3F Center { get; set; }
    public double Radius { get; set; }

    public override void ApplyTransformation()
    {
      Center = Transform.Apply(Center);
    }
  }

  /// <summary>
  /// An arc about Point; Start and Sweep are in degrees, a positive sweep counter-clockwise.
  /// </summary>
  public class Arc : Entity
  {
    public Point3F Point { get; set; }
    public double Radius { get; set; }
    public double Start { get; set; }
    public double Sweep { get; set; }

    public override void ApplyTransformation()
    {
      Point = Transform.Apply(Point);
    }
  }

  public class PolylineItem
  {
    public Point3F Point { get; set; }
    // tan(sweep / 4) of the arc from this point to the next; 0 for a straight segment.
    public double Bulge { get; set; }

    public PolylineItem(Point3F point, double bulge)
    {
      Point = point;
      Bulge = bulge;
    }
  }

  public class PolylineItemList : List<PolylineItem>
  {
  }

  /// <summary>
  /// An open polyline. Lengths are measured along straight segments: the plug-in removes arcs
  /// before it measures.
  /// </summary>
  public class Polyline : Entity
  {
    public PolylineItemList Points { get; private set; } = new PolylineItemList();

    public int NumSegments
    {
      get { return Math.Max(Points.Count - 1, 0); }
    }

    public Point3F FirstPoint
    {
      get { return Points[0].Point; }
    }

    public void Add(double x, double y, double z)
    {
      Add(x, y, z, 0.0);
    }

    public void Add(double x, double y, double z, double bulge)
    {
      Points.Add(new PolylineItem(new Point3F(x, y, z), bulge));
    }

    public void Add(Point3F p)
    {
      Add(p.X, p.Y, p.Z);
    }

    public override void ApplyTransformation()
    {
      foreach (PolylineItem item in Points)
      {
        item.Point = Transform.Apply(item.Point);
      }
    }

    public override Entity Clone()
    {
      Polyline copy = (Polyline)base.Clone();
      copy.Points = new PolylineItemList();
      foreach (PolylineItem item in Points)
      {
        copy.Add(item.Point.X, item.Point.Y, item.Point.Z, item.Bulge);
      }
      return copy;
    }

    // Reverses the direction in place; each arc moves to the segment's new start and turns the
    // other way.
    public void Reverse()
    {
      PolylineItemList reversed = new PolylineItemList();
      for (int i = Points.Count - 1; i >= 0; i--)
      {
        reversed.Add(new PolylineItem(Points[i].Point, i > 0 ? -Points[i - 1].Bulge : 0.0));
      }
      Points = reversed;
    }

    public void GetExtrema(ref Point3F min, ref Point3F max)
    {
      min = max = Points[0].Point;
      foreach (PolylineItem item in Points)
      {
        Point3F p = item.Point;
        min = new Point3F(Math.Min(min.X, p.X), Math.Min(min.Y, p.Y), Math.Min(min.Z, p.Z));
        max = new Point3F(Math.Max(max.X, p.X), Math.Max(max.Y, p.Y), Math.Max(max.Z, p.Z));
      }
    }

    public double GetPerimeter()
    {
      double length = 0.0;
      for (int i = 1; i < Points.Count; i++)
      {
        length += distance(Points[i - 1].Point, Points[i].Point);
      }
      return length;
    }

    // The point at fraction t of the perimeter.
    public Point3F GetParametricPoint(double t)
    {
      double left = t * GetPerimeter();
      for (int i = 1; i < Points.Count; i++)
      {
        Point3F a = Points[i - 1].Point, b = Points[i].Point;
        double step = distance(a, b);
        if (left <= step && step > 0.0)
        {
          double f = Math.Max(left, 0.0) / step;
          return new Point3F(a.X + (b.X - a.X) * f, a.Y + (b.Y - a.Y) * f, a.Z + (b.Z - a.Z) * f);
        }
        left -= step;
      }
      return Points[Points.Count - 1].Point;
    }

    /// <summary>
    /// A new polyline in which each bulged segment is replaced by straight chords that stay within
    /// tolerance of the arc; Z runs linearly along the arc.
    /// </summary>
    public Polyline RemoveArcs(double tolerance)
    {
      Polyline p = new Polyline();
      for (int i = 0; i < Points.Count; i++)
      {
        Point3F a = Points[i].Point;
        p.Add(a);
        double bulge = Points[i].Bulge;
        if (bulge == 0.0 || i == Points.Count - 1)
        {
          continue;
        }
        Point3F b = Points[i + 1].Point;
        double dx = b.X - a.X, dy = b.Y - a.Y;
        double chord = Math.Sqrt(dx * dx + dy * dy);
        double sweep = 4.0 * Math.Atan(bulge);
        double radius = chord / (2.0 * Math.Abs(Math.Sin(sweep / 2.0)));
        // The centre lies on the chord's perpendicular bisector, left of the chord for a positive bulge.
        double h = (1.0 - bulge * bulge) / (4.0 * bulge);
        double cx = (a.X + b.X) / 2.0 - dy * h, cy = (a.Y + b.Y) / 2.0 + dx * h;
        double start = Math.Atan2(a.Y - cy, a.X - cx);
        double maxStep = 2.0 * Math.Acos(Math.Max(1.0 - tolerance / radius, -1.0));
        int n = Math.Max(1, (int)Math.Ceiling(Math.Abs(sweep) / maxStep));
        for (int k = 1; k < n; k++)
        {
          double angle = start + sweep * k / n;
          p.Add(cx + radius * Math.Cos(angle), cy + radius * Math.Sin(angle), a.Z + (b.Z - a.Z) * k / n);
        }
      }
      return p;
    }

    private static double distance(Point3F a, Point3F b)
    {
      return Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y) + (b.Z - a.Z) * (b.Z - a.Z));
    }
  }

  public class Layer
  {
    public string Name { get; set; }
    public string Tag { get; set; }
    public List<Entity> Entities { get; } = new List<Entity>();

    public Layer(string name)
    {
      Name = name;
    }

    // Redraws the layer in the host; the stand-in draws nothing.
    public void Update()
    {
    }
  }

  public class CADFile
  {
    public List<Layer> Layers { get; } = new List<Layer>();
    public Layer ActiveLayer { get; private set; }
    public CAMPart ActivePart { get; private set; }
    // The drawing's file name; the G-code file is named after it.
    public string Filename { get; set; } = "Untitled.cb";

    public CADFile()
    {
      ActiveLayer = CreateLayer("Layer1");
    }

    public Layer CreateLayer(string name)
    {
      Layer layer = new Layer(name);
      Layers.Add(layer);
      return layer;
    }

    public void SetActiveLayer(string name)
    {
      ActiveLayer = Layers.Find(layer => layer.Name == name);
    }

    // Adds the entity to the active layer.
    public void Add(Entity entity)
    {
      ActiveLayer.Entities.Add(entity);
    }

    public void EnsureActivePart(bool update)
    {
      if (ActivePart == null)
      {
        ActivePart = new CAMPart();
      }
    }
  }
}
