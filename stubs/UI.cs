// A stand-in for the host's API (CamBam.UI): the main window with its Plugins menu, and the view
// whose selection the plug-in reads. It draws nothing.
using System.Windows.Forms;
using CamBam.CAD;
using CamBam.CAM;

namespace CamBam.UI
{
  public interface ICADView
  {
    CADFile CADFile { get; }
    object[] SelectedEntities { get; }
  }

  // The drawing's view; a caller sets the selection through Select.
  public class CADView : ICADView
  {
    object[] selection = new object[0];

    public CADView(CADFile file)
    {
      CADFile = file;
    }

    public CADFile CADFile { get; private set; }

    public object[] SelectedEntities
    {
      get { return (object[])selection.Clone(); }
    }

    public void Select(params object[] entities)
    {
      selection = entities;
    }
  }

  public class MainMenus
  {
    public ToolStripMenuItem mnuPlugins = new ToolStripMenuItem("Plugins");
  }

  public class CADFileTree
  {
    public CADFileTree(CADFile file)
    {
      CADFile = file;
    }

    public CADFile CADFile { get; private set; }
  }

  public class CamBamUI : Form
  {
    public static CamBamUI MainUI;

    public ICADView ActiveView { get; private set; }
    public MainMenus Menus { get; } = new MainMenus();
    public CADFileTree CADFileTree { get; private set; }

    public CamBamUI()
    {
      MainUI = this;
      CADFile file = new CADFile();
      ActiveView = new CADView(file);
      CADFileTree = new CADFileTree(file);
      Text = "Host stand-in";
      MenuStrip menu = new MenuStrip();
      menu.Items.Add(Menus.mnuPlugins);
      MainMenuStrip = menu;
      Controls.Add(menu);
    }

    // Adds the operation to the drawing's active part.
    public void InsertMOP(MachineOp mop)
    {
      ActiveView.CADFile.EnsureActivePart(false);
      ActiveView.CADFile.ActivePart.MachineOps.Add(mop);
    }
  }
}
