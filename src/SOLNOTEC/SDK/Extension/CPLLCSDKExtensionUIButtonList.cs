using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using SOLNOTEC.SDK.Device;

namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// A list on a tile: property item holds the entry labels, and action "Press" takes an entry's
    /// label (or, failing that, its index) and calls onPress with the index; other values are
    /// ignored. capacity is the most entries that the list holds: number is capped by it. The
    /// cover type is drawn by the host; the list keeps nothing of it.
    /// </summary>
    public class CPLLCSDKExtensionUIButtonList : IDisposable
    {
      public Action<int> onPress;

      protected readonly ICPLLCOwner owner;
      private readonly string _item;
      private readonly int _number;
      private string[] _labels = new string[0];

      public CPLLCSDKExtensionUIButtonList(ICPLLCOwner owner, string coverType, int capacity, string item, int number)
      {
        this.owner = owner;
        this._item = item;
        this._number = Math.Max(0, Math.Min(capacity, number));
        owner.Properties[item] = this._labels;
        owner.Actions["Press"] = this.Press;
      }

      protected string[] Labels
      {
        get { return this._labels; }
      }

      /// <summary>
      /// Publishes the first entries (up to number) as the labels.
      /// </summary>
      public void setItems(IEnumerable<string> labels)
      {
        this._labels = labels.Take(this._number).ToArray();
        this.owner.Properties[this._item] = this._labels;
      }

      /// <summary>
      /// Removes "Press", so no host call reaches the device.
      /// </summary>
      public void Dispose()
      {
        this.owner.Actions.Remove("Press");
        this.onPress = null;
      }

      protected virtual void Pressed(int index, string label)
      {
        this.onPress?.Invoke(index);
      }

      private void Press(string value)
      {
        string[] labels = this._labels;
        int index = Array.IndexOf(labels, value);
        if (index < 0 && !(int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out index) && index >= 0 && index < labels.Length))
          return;
        this.Pressed(index, labels[index]);
      }
    }
}
