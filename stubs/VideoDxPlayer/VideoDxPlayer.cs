// A stand-in ActiveX control library: a control library made in .NET and exported to COM, playing
// the part of an OCX on a machine without ActiveX controls. Its controls are its public classes
// with a [Guid], which is their CLSID.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

[assembly: Guid("B2462F37-1A71-4FB7-AD25-371E72DB2A45")]

namespace VideoDxPlayerLib
{
    public delegate void StartedEventHandler(object sender, StartedEvent e);

    /// <summary>The arguments of Started, in the form Ax wrappers give event arguments.</summary>
    public class StartedEvent
    {
        public string FileName;
        public int Position;

        public StartedEvent(string FileName, int Position)
        {
            this.FileName = FileName;
            this.Position = Position;
        }
    }

    [Guid("39B1D6D5-A66A-463F-8C8D-FE30266BA373")]
    public class VideoDxPlayer
    {
        private readonly Dictionary<short, string> captions = new Dictionary<short, string>();
        private readonly List<int> markers = new List<int>();

        public string FileName { get; set; }
        public short Volume { get; set; }

        public event StartedEventHandler Started;

        public string get_Caption(short index)
        {
            string caption;
            captions.TryGetValue(index, out caption);
            return caption;
        }

        public void set_Caption(short index, string value)
        {
            captions[index] = value;
        }

        /// <summary>The position at which the index-th play started.</summary>
        public int get_Marker(int index)
        {
            return markers[index];
        }

        /// <summary>The index of the caption named so.</summary>
        public short get_Chapter(string caption)
        {
            return captions.First(c => c.Value == caption).Key;
        }

        public void Play()
        {
            markers.Add(0);
            Started?.Invoke(this, new StartedEvent(FileName, 0));
        }
    }

    [Guid("E1DA3D5D-FAA6-418E-9E33-0F441504DE42")]
    public class VideoDxRecorder
    {
        public bool Recording { get; set; }
    }
}
