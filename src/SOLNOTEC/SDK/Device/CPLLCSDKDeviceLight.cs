using System;
using System.Collections.Generic;
using System.Globalization;

using Crestron.DeviceDrivers.SDK.EntityModel;

using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Platform;

namespace SOLNOTEC.SDK.Device
{
    /// <summary>
    /// Publishes a light on a tile: its state as properties and one action per purpose. An action
    /// value that does not parse is reported and ignored; nothing is thrown to the host. Every
    /// action starts with TT = 0, so only a "Level" with seconds fades, and ends by publishing the
    /// state.
    /// </summary>
    public class CPLLCSDKDeviceLight : IDisposable
    {
      public Action<string> onConsole;
      public Action<string, Exception> onException;

      private readonly CPLLCSDKPlatformExtension _platform;
      private readonly SOLNOTECLightDevice _light;
      private readonly HashSet<string> _actions = new HashSet<string>();

      public CPLLCSDKDeviceLight(CPLLCSDKPlatformExtension platform, SOLNOTECLightDevice light)
      {
        this._platform = platform;
        this._light = light;
        platform.Settings.hasUi = true;
      }

      /// <summary>
      /// Publishes the actions and the state, then raises the definition change.
      /// </summary>
      public void Link()
      {
        SOLNOTECLightDevice l = this._light;
        this.onConsole?.Invoke("CPLLCSDKDeviceLight.Link for '" + l.Name + "'");
        this.Add("On", v => l.setOn());
        this.Add("Off", v => l.setOff());
        // "<level 0-100> [seconds]"
        this.Add("Level", v =>
        {
          string[] w = Words(v);
          double level = Number(w, 0, 100);
          int tt = w.Length > 1 ? (int) Math.Round(Number(w, 1, int.MaxValue / 1000) * 1000) : 0;
          l.I = level / 100;
          l.TT = tt;
          l.setI();
        });
        if (l.isColor)
        {
          // "<hue 0-360> <saturation 0-100>"
          this.Add("Color", v =>
          {
            string[] w = Words(v);
            double h = Number(w, 0, 360), s = Number(w, 1, 100);
            l.H = h / 360;
            l.S = s / 100;
            l.setHSV();
          });
          // "<r> <g> <b>", each 0-255
          this.Add("RGB", v =>
          {
            string[] w = Words(v);
            short r = (short) Number(w, 0, 255), g = (short) Number(w, 1, 255), b = (short) Number(w, 2, 255);
            l.R = r;
            l.G = g;
            l.B = b;
            l.setRGB();
          });
        }
        if (l.isCCT)
        {
          // kelvin
          this.Add("ColorTemperature", v =>
          {
            l.T = (int) Math.Round(Number(Words(v), 0, int.MaxValue));
            l.setT();
          });
        }
        this.Update();
      }

      /// <summary>
      /// Refreshes the property values and raises the definition change.
      /// </summary>
      public void Update()
      {
        SOLNOTECLightDevice l = this._light;
        Dictionary<string, object> p = this._platform.Properties;
        p["DeviceVersion"] = l.Model;
        p["Name"] = l.Name;
        p["Online"] = l.isAvailable;
        p["Power"] = l.isOn;
        p["Level"] = (int) Math.Round(l.I * 100);
        if (l.isColor)
        {
          p["Hue"] = (int) Math.Round(l.H * 360);
          p["Saturation"] = (int) Math.Round(l.S * 100);
        }
        if (l.isCCT)
          p["ColorTemperature"] = l.T;
        ((BaseDriverEntity) this._platform.Entity).RaiseDefinitionChangedEvent();
      }

      /// <summary>
      /// Removes the actions that Link published, so no host call reaches the light.
      /// </summary>
      public void Dispose()
      {
        foreach (string name in this._actions)
          this._platform.Actions.Remove(name);
        this._actions.Clear();
      }

      private void Add(string name, Action<string> handler)
      {
        this._actions.Add(name);
        this._platform.Actions[name] = value =>
        {
          string what = "CPLLCSDKDeviceLight." + name + " for '" + this._light.Name + "' value=" + value;
          try
          {
            this.onConsole?.Invoke(what);
            this._light.TT = 0;
            handler(value ?? string.Empty);
            // The light keeps what was asked for, so a report that matches it raises no update.
            this.Update();
          }
          catch (Exception e)
          {
            if (this.onException != null)
              this.onException(what, e);
            else
              this.onConsole?.Invoke(what + ": " + e.Message);
          }
        };
      }

      private static string[] Words(string value)
      {
        return value.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
      }

      /// <summary>
      /// Word i as an invariant number, kept within 0..max. A missing word or one that is not a
      /// number throws.
      /// </summary>
      private static double Number(string[] w, int i, double max)
      {
        double d = 0;
        if (i >= w.Length || !double.TryParse(w[i], NumberStyles.Float, CultureInfo.InvariantCulture, out d) || double.IsNaN(d))
          throw new FormatException("value " + (i + 1) + " is missing or not a number");
        return Math.Max(0, Math.Min(max, d));
      }
    }
}
