using System.Windows.Forms;

namespace CurvedSurfacePlugin
{
  /// <summary>
  /// The window that CurvedSurfaceEngrave shows while Params.debug is set.
  /// </summary>
  public class DebugDialog : Form
  {
    public DebugDialog()
    {
      Text = "Curved Surface Debug";
    }
  }
}
