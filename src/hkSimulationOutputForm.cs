using System;
using System.Drawing;
using System.Windows.Forms;

namespace LanroRen
{
  /// <summary>
  /// The "Simulation Output" window: the lines logged while a remote simulation runs.
  /// </summary>
  public class hkSimulationOutputForm : Form
  {
    private TextBox m_outputText = new TextBox();

    public hkSimulationOutputForm()
    {
      Text = "Simulation Output";
      ClientSize = new Size(480, 300);
      m_outputText.Name = "outputText";
      m_outputText.Multiline = true;
      m_outputText.ReadOnly = true;
      m_outputText.ScrollBars = ScrollBars.Vertical;
      m_outputText.Dock = DockStyle.Fill;
      Controls.Add(m_outputText);
    }

    public void AddMessage(string message)
    {
      m_outputText.AppendText(message + Environment.NewLine);
    }

    public void ShowMe()
    {
      if (!Visible)
      {
        Show();
      }
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
      // Closed by the user, the window only hides and keeps its lines for the next ShowMe.
      if (e.CloseReason == CloseReason.UserClosing)
      {
        e.Cancel = true;
        Hide();
      }
      base.OnFormClosing(e);
    }
  }
}
