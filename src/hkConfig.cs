using System;
using System.Collections.Generic;
using System.Configuration;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace LanroRen
{
  /// <summary>
  /// The tool's settings, typed by their defaults; the program's appSettings override them.
  /// </summary>
  public class hkConfig
  {
    private Dictionary<string, object> m_defaults = new Dictionary<string, object>
    {
      { "General.SdkVariableMonitorThreshold", 0f },
      { "Playback.SamplesPerSecond", 30 },
      { "Playback.TimeDisplayUnits", "Seconds" },
    };

    public object GetValue(string key)
    {
      object value = m_defaults[key];
      string setting = ConfigurationManager.AppSettings[key];
      return setting == null ? value : Convert.ChangeType(setting, value.GetType(), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Adds a push-pin toggle at the form's top right; pressed, the form stays on top.
    /// </summary>
    public void AddPushPinButton(Form form)
    {
      CheckBox pin = new CheckBox();
      pin.Name = "pushPinButton";
      pin.Text = "Pin";
      pin.Appearance = Appearance.Button;
      pin.Size = new Size(36, 22);
      pin.Location = new Point(form.ClientSize.Width - pin.Width, 0);
      pin.Anchor = AnchorStyles.Top | AnchorStyles.Right;
      pin.CheckedChanged += delegate { form.TopMost = pin.Checked; };
      form.Controls.Add(pin);
      pin.BringToFront();
    }
  }
}
