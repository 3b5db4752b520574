// Stand-in for WMI (System.Management), used off Windows: queries return no instances,
// event watchers start and never fire.
using System.Collections;

namespace System.Management
{
    public class ManagementException : SystemException
    {
        public ManagementException(string message) : base(message) { }
    }

    public class WqlEventQuery
    {
        public WqlEventQuery(string queryOrEventClassName) => QueryString = queryOrEventClassName;
        public string QueryString { get; set; }
    }

    public class ManagementBaseObject : IDisposable
    {
        /// <summary>No object here has properties.</summary>
        public object this[string propertyName] => throw new ManagementException("Not found");

        public void Dispose() { }
    }

    public class ManagementObject : ManagementBaseObject { }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementBaseObject> _items = new List<ManagementBaseObject>();

        public int Count => _items.Count;
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
        public void Dispose() { }
    }

    public class ManagementClass : ManagementObject
    {
        public ManagementClass(string path) => Path = path;
        public string Path { get; }

        /// <summary>No WMI provider here: no instances.</summary>
        public ManagementObjectCollection GetInstances() => new ManagementObjectCollection();
    }

    public class EventArrivedEventArgs : EventArgs { }

    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    public class StoppedEventArgs : EventArgs { }

    public delegate void StoppedEventHandler(object sender, StoppedEventArgs e);

    public class ManagementEventWatcher : IDisposable
    {
        public ManagementEventWatcher(WqlEventQuery query) => Query = query;
        public ManagementEventWatcher(string scope, string query) : this(new WqlEventQuery(query)) { }
        public WqlEventQuery Query { get; }
        private bool _started;

#pragma warning disable CS0067 // never raised here: no WMI events off Windows
        public event EventArrivedEventHandler EventArrived;
#pragma warning restore CS0067

        /// <summary>Raised by Stop once a started watcher stops, as WMI does.</summary>
        public event StoppedEventHandler Stopped;

        /// <summary>
        /// Start only marks the watcher as started: the query is never parsed or sent, so a
        /// malformed QueryString raises nothing here, where System.Management's Start throws a
        /// ManagementException.
        /// </summary>
        public void Start() => _started = true;

        public void Stop()
        {
            if (_started)
            {
                _started = false;
                Stopped?.Invoke(this, new StoppedEventArgs());
            }
        }

        public void Dispose() { }
    }
}
