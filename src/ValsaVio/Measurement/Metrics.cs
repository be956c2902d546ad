/*
 * Records usage and device metrics as event objects in the global store and periodically posts
 * them as one XML document to the server. Each Event constructor writes the event into the store
 * under system/metrics/events at once, so creating an event is what records it. A
 * MetricsSenderService, registered by Start after Initialize, samples bandwidth, memory, battery
 * and phone state on each run and builds the body with ToXmlString. It then posts the body and
 * prunes events with ResetMetrics. Events flagged Open stay in the store until closed, and
 * disabled event kinds are deleted rather than sent.
 */
namespace ValsaVio.Measurement
{
  using System;
  using System.Text;
  using System.Runtime.InteropServices;

  using ValsaVio.Common;
  using ValsaVio.Client;
  using ValsaVio.Client.Network;
  using Attributes = ValsaVio.Client.XmlCustomSerialization.Attributes;
  using ISerializable = ValsaVio.Client.XmlCustomSerialization.ISerializable;
  using ValsaVio.Diagnostics;

  using Microsoft.WindowsMobile.Status;

  /// <summary>
  /// Package subclass that owns the metrics store layout, the event types and the single sender
  /// service; static members work through the one instance created by Initialize.
  /// </summary>
  public class Metrics : Package
  {
    /// <summary>
    /// A send attempt is counted each time an event is written into an outgoing body, so an event
    /// that was part of five failed posts is dropped by ResetMetrics.
    /// </summary>
    const int METRICS_MAX_SEND_ATTEMPTS = 5;
    /// <summary>
    /// Written both as the v attribute of the metrics root element and into each Install event.
    /// </summary>
    const int METRICS_VERSION = 1;
    const string METRICS_ROOT = "system/metrics";
    const string SETTINGS_ROOT = "system/metrics/settings";
    const string EVENTS_ROOT = "system/metrics/events";
    /// <summary>
    /// Persistent flag that keeps the Install event from being created or sent again once a post
    /// that carried it has succeeded.
    /// </summary>
    const string INSTALL_FLAG = "system/metrics/settings/install/sent";
    /// <summary>
    /// Read once by Initialize as a whole number of seconds; any non-int value falls back to 3600.
    /// </summary>
    const string FREQUENCY = "system/metrics/settings/frequency";
    const string MANUAL = "system/metrics/settings/manual";
    /// <summary>
    /// Persists the next event id across runs so that store keys such as ss_12 stay unique.
    /// </summary>
    const string NEXT_ID = "system/metrics/settings/nextid";
    const string METRICS_POST_PATH = "ReportMetrics";
    /// <summary>
    /// These short names are used three ways: as serialization type names, as the element name of
    /// each event in the posted XML, and as the first part of its store key and settings path.
    /// </summary>
    const string NAME_APPINSTALL = "in";
    const string NAME_SESSION_START = "ss";
    const string NAME_SESSION_END = "se";
    const string NAME_TILESESSION = "ts";
    const string NAME_TILEFEEDBACK = "tf";
    const string NAME_TILEUNINSTALL = "tu";
    const string NAME_TILEINSTALL = "ti";
    const string NAME_ADIMPRESSION = "ai";
    const string NAME_ACTION = "ac";
    const string NAME_BANDWIDTH = "bw";
    const string NAME_BATTERY = "bt";
    const string NAME_MEMORY = "mm";
    const string NAME_PHONE = "ph";

    /// <summary>
    /// Interval handed to the sender service; it must be set by Initialize before Start.
    /// </summary>
    internal static TimeSpan _MetricsFrequency;
    /// <summary>
    /// Left null, it defaults in ScheduleTransmitter to Network.HostUri followed by ReportMetrics;
    /// setting it before Start sends elsewhere.
    /// </summary>
    internal static string MetricsPostUri;
    /// <summary>
    /// Set by Initialize; Start dereferences it, so Initialize must come first.
    /// </summary>
    internal static Metrics _Instance;
    /// <summary>
    /// Null until ScheduleTransmitter runs; Flush checks it and ScheduleTransmitter requires it to
    /// be null.
    /// </summary>
    internal static MetricsSenderService _SenderService;

    /// <summary>
    /// Maps each short event name to its type with compact serialization, so stored events can be
    /// restored as the matching Event subclass.
    /// </summary>
    public static void RegisterObjectTypes()
    {
      XmlCustomSerialization.RegisterObjectType(
          NAME_APPINSTALL,
          typeof(Install),
          XmlCustomSerialization.Flags.CompactSerialization);
      XmlCustomSerialization.RegisterObjectType(
          NAME_SESSION_START,
          typeof(SessionStart),
          XmlCustomSerialization.Flags.CompactSerialization);
      XmlCustomSerialization.RegisterObjectType(
          NAME_SESSION_END,
          typeof(SessionEnd),
          XmlCustomSerialization.Flags.CompactSerialization);
      XmlCustomSerialization.RegisterObjectType(
          NAME_TILESESSION,
          typeof(TileSession),
          XmlCustomSerialization.Flags.CompactSerialization);
      XmlCustomSerialization.RegisterObjectType(
          NAME_TILEFEEDBACK,
          typeof(TileFeedback),
          XmlCustomSerialization.Flags.CompactSerialization);
      XmlCustomSerialization.RegisterObjectType(
          NAME_TILEUNINSTALL,
          typeof(TileUninstall),
          XmlCustomSerialization.Flags.CompactSerialization);
      XmlCustomSerialization.RegisterObjectType(
          NAME_TILEINSTALL,
          typeof(TileInstall),
          XmlCustomSerialization.Flags.CompactSerialization);
      XmlCustomSerialization.RegisterObjectType(
          NAME_ADIMPRESSION,
          typeof(AdImpression),
          XmlCustomSerialization.Flags.CompactSerialization);
      XmlCustomSerialization.RegisterObjectType(
          NAME_ACTION,
          typeof(Action),
          XmlCustomSerialization.Flags.CompactSerialization);
      XmlCustomSerialization.RegisterObjectType(
          NAME_BANDWIDTH,
          typeof(BandwidthMeasurement),
          XmlCustomSerialization.Flags.CompactSerialization);
      XmlCustomSerialization.RegisterObjectType(
          NAME_BATTERY,
          typeof(BatteryMeasurement),
          XmlCustomSerialization.Flags.CompactSerialization);
      XmlCustomSerialization.RegisterObjectType(
          NAME_MEMORY,
          typeof(MemoryMeasurement),
          XmlCustomSerialization.Flags.CompactSerialization);
      XmlCustomSerialization.RegisterObjectType(
          NAME_PHONE,
          typeof(PhoneMeasurement),
          XmlCustomSerialization.Flags.CompactSerialization);
    }

    /// <summary>
    /// Creates the metrics package; events are sent every system/metrics/settings/frequency
    /// seconds (an hour when unset) once Start has run.
    /// </summary>
    public static void Initialize()
    {
      // A new instance replaces any earlier one; it is not yet registered with the network until
      // Start.
      _Instance = new Metrics();
      object frequency = GlobalStore.Root.getNode(FREQUENCY).value;
      // Example: a stored int 600 gives a ten-minute interval, while a missing or non-int value
      // gives 3600 seconds.
      _MetricsFrequency = TimeSpan.FromSeconds(frequency is int ? (int)frequency : 3600);
    }

    public static void Uninitialize()
    {
      // Only forces a final send; the sender service stays registered and the static fields are
      // kept.
      Flush();
    }

    public static void Start()
    {
      // Call once, after Initialize; a second call fails the constraint in ScheduleTransmitter.
      _Instance.ScheduleTransmitter();
    }

    // returns true if install event was created, false otherwise
    public static bool CreateInstallMetricIfNeeded()
    {
      // Install.Sent becomes true only after a successful post, so calls made before then each
      // create another Install event.
      if (!Install.Sent)
      {
        // Constructed only for its side effect: the base constructor stores it under
        // system/metrics/events.
        new Install(false);
        return true;
      }
      return false;
    }

    // send metrics now, unless the sender service has not been initialized
    public static void Flush()
    {
      if (_SenderService == null)
        LOG.DEBUG("Attempt to send metrics aborted because it wasn't intitialized.");
      else
      {
        // Re-registering the service is how an immediate send is forced while keeping the same
        // service instance.
        ServiceManager serviceManager = Network.GetDefaultServiceManager();
        try
        {
          serviceManager.RemoveService(_SenderService);
          // The new initial delay stays on the service after this call.
          _SenderService.InitialDelay = Network.NoDelaySynchronous;
          serviceManager.AddService(_SenderService);
        }
        catch (Exception e)
        {
          LOG.WARN(e, "Metrics.Flush()");
        }
      }
    }

    /// <summary>
    /// Stores the value exactly as given, while CreateAction stores it XML-escaped; in both cases
    /// Action.Serialize url-encodes it.
    /// </summary>
    public static void CreateGenericAction(string tileId, int tileInstance, string adId, string area, string type,
        string value, string trackingUrl)
    {
      new Action(tileId, tileInstance, adId, area, type, value, trackingUrl);
    }

    public static void CreateAction(string tileId, int tileInstance, string adId, string area, string type,
        string value, string trackingUrl)
    {
      new Action(tileId, tileInstance, adId, area, type, Util.EscapeXmlString(value), trackingUrl);
    }

    /// <summary>
    /// Package name METRICS with a null second argument; only Initialize creates instances.
    /// </summary>
    Metrics() : base("METRICS", null)
    {
    }

    void ScheduleTransmitter()
    {
      // Guards against registering a second sender service, which would post the same events
      // twice.
      CONSTRAINT.REQUIRE(_SenderService == null, "Attempt to initialize MetricsSenderService twice.");

      if (MetricsPostUri == null)
        MetricsPostUri = Network.HostUri + METRICS_POST_PATH;

      // The first run waits Network.MinInitialServiceDelay, and later runs follow
      // _MetricsFrequency.
      _SenderService = new MetricsSenderService(this,
          MetricsPostUri,
          "text/xml",
          _MetricsFrequency,
          Network.MinInitialServiceDelay);
      Network.GetDefaultServiceManager().AddService(_SenderService);
    }

    /// <summary>
    /// Base of every recorded event: it assigns the id, persists itself in the store and writes the
    /// i and z attributes that every subclass extends.
    /// </summary>
    public class Event : ISerializable
    {
      /// <summary>
      /// In-memory copy of the persisted counter, loaded lazily by GetNextId on first use.
      /// </summary>
      private static int _nextId = 0;
      private static IStorageNode _idNode = null;

      public string Name;
      /// <summary>
      /// Incremented by Metrics.ToXmlString each time the event enters a body and persisted as z,
      /// so the count survives restarts.
      /// </summary>
      public int SendAttempts = 0;
      public int UniqueId = 0;

      /// <summary>
      /// Takes an id from the caller instead of allocating one; SessionEnd uses it to share the id
      /// of its SessionStart.
      /// </summary>
      protected Event(string Name, int UniqueId)
      {
        this.Name = Name;
        this.UniqueId = UniqueId;
        _CreateStoreNode();
        this.SendAttempts = 0;
      }

      /// <summary>
      /// With deserializing true no id is taken and nothing is stored, which leaves UniqueId 0
      /// until Deserialize sets it from the i attribute.
      /// </summary>
      protected Event(string Name, bool deserializing)
      {
        this.Name = Name;
        if (!deserializing)
        {
          UniqueId = GetNextId();
          _CreateStoreNode();
        }
        SendAttempts = 0;
      }

      /// <summary>
      /// Example: a TileSession with id 7 is stored at system/metrics/events/ts_7 with the event
      /// object itself as the node value.
      /// </summary>
      private void _CreateStoreNode()
      {
        String nodePath = EVENTS_ROOT + "/" + Name + "_" + UniqueId;

        IStorageNode node = GlobalStore.Root.createNode(nodePath);
        node.value = this;
      }

      /// <summary>
      /// Collects the attributes through the virtual Serialize and passes Name to
      /// Attributes.ToXmlString, so each event kind gets its own element.
      /// </summary>
      public string ToXmlString()
      {
        Attributes attr = new Attributes();
        Serialize(attr);
        return attr.ToXmlString(Name);
      }

      /// <summary>
      /// Overrides call this first so that i and z are present on every event.
      /// </summary>
      public virtual void Serialize(Attributes attr)
      {
        attr["i"] = UniqueId.ToString();
        attr["z"] = SendAttempts.ToString();
      }

      public virtual void Deserialize(Attributes attr)
      {
        SendAttempts = Attributes.ToInt32(attr["z"]);
        UniqueId = Attributes.ToInt32(attr["i"]);
      }

      /// <summary>
      /// Example: tile weather with instance 2 becomes weather:2.
      /// </summary>
      protected static string SerializeTileId(string tileId, int tileInstance)
      {
        return String.Format("{0}:{1}", tileId, tileInstance);
      }

      protected static void DeserializeTileId(string value, out string tileId, out int tileInstance)
      {
        // A tile id containing a colon splits into more than two parts, so weather:x:2 fails the
        // constraint below.
        string[] parts = value.Split(new char[] { ':' });
        CONSTRAINT.REQUIRE(parts.Length == 2, "invalid deserialization of a tile id");
        tileId = parts[0];
        tileInstance = Attributes.ToInt32(parts[1]);
      }

      /// <summary>
      /// True keeps an event out of the body and in the store; the base class is always ready to
      /// send.
      /// </summary>
      public virtual bool Open
      {
        get { return false; }
      }

      /// <summary>
      /// Example: a SessionStart is sent only if system/metrics/settings/ss/enabled holds bool
      /// true; a missing or non-bool value counts as disabled, and ToXmlString then deletes the
      /// event.
      /// </summary>
      public bool Enabled
      {
        get
        {
          String nodePath = SETTINGS_ROOT + "/" + Name + "/" + "enabled";
          object enabledAsObject = GlobalStore.Root.getNode(nodePath).value;

          return (enabledAsObject is bool) && ((bool)enabledAsObject);
        }
      }

      /// <summary>
      /// Returns the current counter and persists its successor before returning, so an id is never
      /// handed out twice even after a restart.
      /// </summary>
      private static int GetNextId()
      {
        if (_idNode == null)
        {
          _idNode = GlobalStore.Root.createNode(NEXT_ID);
          // Example: a stored 5 makes this call return 5 and store 6; an empty store starts at 1.
          _nextId = _idNode.value is int ? (int)_idNode.value : 1;
        }

        int id = _nextId++;
        _idNode.value = _nextId;
        return id;
      }
    }

    /// <summary>
    /// Sent once per installation; it is created by CreateInstallMetricIfNeeded and marked sent by
    /// ResetMetrics after a successful post.
    /// </summary>
    internal class Install : Event, ISerializable
    {
      int _version = METRICS_VERSION;
      int _time;

      /// <summary>
      /// A non-null stored value is cast to bool.
      /// </summary>
      internal static bool Sent
      {
        get
        {
          IStorageNode node = GlobalStore.Root.getNode(INSTALL_FLAG);
          return node.value != null && (bool)node.value;
        }
        // Assigning any value stores true; nothing here sets the flag back to false.
        set
        {
          IStorageNode node = GlobalStore.Root.createNode(INSTALL_FLAG);
          node.value = true;
        }
      }

      public Install(bool deserializing) : base(NAME_APPINSTALL, deserializing)
      {
        // Also runs when deserializing; Deserialize then replaces the time with the stored t.
        _time = Timer.SecondsSinceEpoch;
      }

      public override void Serialize(Attributes attr)
      {
        base.Serialize(attr);
        attr["v"] = _version.ToString();
        attr["t"] = _time.ToString();
      }

      public override void Deserialize(Attributes attr)
      {
        base.Deserialize(attr);
        _version = Attributes.ToInt32(attr["v"]);
        _time = Attributes.ToInt32(attr["t"]);
      }
    }

    /// <summary>
    /// Carries only the id and attempt count; the matching SessionEnd shares its id.
    /// </summary>
    public class SessionStart : Event, ISerializable
    {
      public SessionStart(bool deserializing) : base(NAME_SESSION_START, deserializing)
      {
      }

      public override void Serialize(Attributes attr)
      {
        base.Serialize(attr);
      }

      public override void Deserialize(Attributes attr)
      {
        base.Deserialize(attr);
      }
    }

    /// <summary>
    /// Holds the session duration in a Timer; it is kept from sending while open.
    /// </summary>
    public class SessionEnd : Event, ISerializable
    {
      Timer _timer = new Timer();
      bool _open = false;

      public SessionEnd(bool deserializing) : base(NAME_SESSION_END, deserializing)
      {
      }

      /// <summary>
      /// Example: a SessionStart with id 9 at ss_9 gives this event id 9 at se_9, so the server can
      /// pair the two.
      /// </summary>
      public SessionEnd(SessionStart ss) : base(NAME_SESSION_END, ss.UniqueId)
      {
      }

      /// <summary>
      /// Open only between Start and Stop; a freshly constructed SessionEnd is closed and therefore
      /// sendable.
      /// </summary>
      public override bool Open
      {
        get { return _open; }
      }

      public void Start()
      {
        _open = true;
        _timer.Start();
      }

      public void Stop()
      {
        _open = false;
        _timer.Stop();
      }

      public override void Serialize(Attributes attr)
      {
        base.Serialize(attr);
        attr["t"] = _timer.Serialize();
      }

      public override void Deserialize(Attributes attr)
      {
        base.Deserialize(attr);
        _timer.Deserialize(attr["t"]);
      }
    }

    /// <summary>
    /// Tracks time spent in one tile; it is created open and is sent only after Close.
    /// </summary>
    public class TileSession : Event, ISerializable
    {
      string _tileId;
      int _tileInstance;
      Timer _timer = new Timer();
      bool _open = false;

      /// <summary>
      /// A restored TileSession is closed and can be sent on the next run.
      /// </summary>
      public TileSession(bool deserializing) : base(NAME_TILESESSION, deserializing)
      {
        if (!deserializing)
          _open = true;
      }

      public TileSession(string tileId, int tileInstance) : base(NAME_TILESESSION, false)
      {
        this._tileId = tileId;
        this._tileInstance = tileInstance;
        _open = true;
      }

      public override bool Open
      {
        get { return _open; }
      }

      /// <summary>
      /// Stops the timer and then clears the flag, so the next ToXmlString includes the event.
      /// </summary>
      public void Close()
      {
        Stop();
        _open = false;
      }

      /// <summary>
      /// Start and Stop only pause and resume the timer without changing Open, so a session can
      /// span several visible periods.
      /// </summary>
      public void Start()
      {
        _timer.Start();
      }

      public void Stop()
      {
        _timer.Stop();
      }

      /// <summary>
      /// The timer is serialized through its own format in t, and the tile is written as
      /// id:instance in n.
      /// </summary>
      public override void Serialize(Attributes attr)
      {
        base.Serialize(attr);
        attr["t"] = _timer.Serialize();
        attr["n"] = SerializeTileId(_tileId, _tileInstance);
      }

      public override void Deserialize(Attributes attr)
      {
        base.Deserialize(attr);
        _timer.Deserialize(attr["t"]);
        DeserializeTileId(attr["n"], out _tileId, out _tileInstance);
      }
    }

    /// <summary>
    /// A rating given to a tile, timestamped at creation.
    /// </summary>
    public class TileFeedback : Event, ISerializable
    {
      string _tileId;
      int _tileInstance;
      int _time;
      int _rating;

      public TileFeedback(bool deserializing) : base(NAME_TILEFEEDBACK, deserializing)
      {
      }

      public TileFeedback(string tileId, int tileInstance, int rating) : base(NAME_TILEFEEDBACK, false)
      {
        this._tileId = tileId;
        this._tileInstance = tileInstance;
        this._rating = rating;
        _time = Timer.SecondsSinceEpoch;
      }

      public override void Serialize(Attributes attr)
      {
        base.Serialize(attr);
        attr["n"] = SerializeTileId(_tileId, _tileInstance);
        attr["t"] = _time.ToString();
        attr["r"] = _rating.ToString();
      }

      public override void Deserialize(Attributes attr)
      {
        base.Deserialize(attr);
        DeserializeTileId(attr["n"], out _tileId, out _tileInstance);
        _time = Attributes.ToInt32(attr["t"]);
        _rating = Attributes.ToInt32(attr["r"]);
      }
    }

    /// <summary>
    /// A tile removal with the location string it came from, timestamped at creation.
    /// </summary>
    public class TileUninstall : Event, ISerializable
    {
      string _tileId;
      int _tileInstance;
      int _time;
      string _location;

      public TileUninstall(bool deserializing) : base(NAME_TILEUNINSTALL, deserializing)
      {
      }

      public TileUninstall(string tileId, int tileInstance, string location)
        : base(NAME_TILEUNINSTALL, false)
      {
        this._tileId = tileId;
        this._tileInstance = tileInstance;
        this._location = location;
        _time = Timer.SecondsSinceEpoch;
      }

      public override void Serialize(Attributes attr)
      {
        base.Serialize(attr);
        attr["n"] = SerializeTileId(_tileId, _tileInstance);
        attr["t"] = _time.ToString();
        attr["l"] = _location.ToString();
      }

      public override void Deserialize(Attributes attr)
      {
        base.Deserialize(attr);
        DeserializeTileId(attr["n"], out _tileId, out _tileInstance);
        _time = Attributes.ToInt32(attr["t"]);
        _location = attr["l"];
      }
    }

    /// <summary>
    /// A tile addition with its location and whether it was preloaded, timestamped at creation.
    /// </summary>
    public class TileInstall : Event, ISerializable
    {
      string _tileId;
      int _tileInstance;
      int _time;
      string _location;
      bool _preloaded;

      public TileInstall(bool deserializing)
          : base(NAME_TILEINSTALL, deserializing)
      {
      }

      public TileInstall(string tileId, int tileInstance, string location, bool preloaded)
          : base(NAME_TILEINSTALL, false)
      {
        this._tileId = tileId;
        this._tileInstance = tileInstance;
        this._location = location;
        _time = Timer.SecondsSinceEpoch;
        this._preloaded = preloaded;
      }

      public override void Serialize(Attributes attr)
      {
        base.Serialize(attr);
        attr["n"] = SerializeTileId(_tileId, _tileInstance);
        attr["t"] = _time.ToString();
        attr["l"] = _location.ToString();
        // Writes 1 when preloaded and 0 otherwise.
        attr["p"] = (_preloaded ? 1 : 0) == 0 ? "0" : "1";
      }

      public override void Deserialize(Attributes attr)
      {
        base.Deserialize(attr);
        DeserializeTileId(attr["n"], out _tileId, out _tileInstance);
        _time = Attributes.ToInt32(attr["t"]);
        _location = attr["l"];
        // Any non-zero p reads back as preloaded.
        _preloaded = ((Attributes.ToInt32(attr["p"]) == 0 ? 0 : 1) != 0);
      }
    }

    /// <summary>
    /// Measures how long an ad was shown in a timer; it is held back while open, so the tracking
    /// URL and duration are sent only after Stop.
    /// </summary>
    public class AdImpression : Event, ISerializable
    {
      string _tileId;
      int _tileInstance;
      string _trackingUrl;
      string _adId;
      string _area;
      bool _open;
      Timer _timer = new Timer();

      /// <summary>
      /// A new AdImpression starts open and is sent only after Stop. A deserialized one keeps
      /// _open false and can therefore be sent.
      /// </summary>
      public AdImpression(bool deserializing) : base(NAME_ADIMPRESSION, deserializing)
      {
        if (!deserializing)
          _open = true;
      }

      /// <summary>
      /// Starts open without starting the timer, so nothing is timed until Start.
      /// </summary>
      public AdImpression(string tileId, int tileInstance, string adId, string area, string providerTrackingURL)
          : base(NAME_ADIMPRESSION, false)
      {
        this._tileId = tileId;
        this._tileInstance = tileInstance;
        _adId = adId;
        this._area = area;
        this._trackingUrl = providerTrackingURL;
        _open = true;
      }

      public override bool Open
      {
        get { return _open; }
      }

      /// <summary>
      /// Calling Start after Stop reopens the impression, which holds it back from sending again
      /// until the next Stop.
      /// </summary>
      public void Start()
      {
        _timer.Start();
        _open = true;
      }

      public void Stop()
      {
        _timer.Stop();
        _open = false;
      }

      public override void Serialize(Attributes attr)
      {
        base.Serialize(attr);
        attr["n"] = SerializeTileId(_tileId, _tileInstance);
        attr["t"] = _timer.Serialize();
        attr["a"] = _adId;
        attr["e"] = _area;
        // The tracking URL is url-encoded into x and decoded again in Deserialize.
        attr["x"] = Network.UrlEncode(_trackingUrl);
      }

      public override void Deserialize(Attributes attr)
      {
        base.Deserialize(attr);
        DeserializeTileId(attr["n"], out _tileId, out _tileInstance);
        _timer.Deserialize(attr["t"]);
        _adId = attr["a"];
        _area = attr["e"];
        _trackingUrl = Network.UrlDecode(attr["x"]);
      }
    }

    /// <summary>
    /// A user action on a tile or ad with type and value; the time is taken at creation.
    /// </summary>
    internal class Action : Event, ISerializable
    {
      string _tileId;
      int _tileInstance;
      int _time;
      string _adId;
      string _area;
      string _type;
      string _value;
      string _trackingUrl;

      public Action(bool deserializing)
          : base(NAME_ACTION, deserializing)
      {
      }

      public Action(string tileId, int tileInstance, string adId,
          string area, string type, string value, string trackingUrl)
          : base(NAME_ACTION, false)
      {
        this._tileId = tileId;
        this._tileInstance = tileInstance;
        _adId = adId;
        this._area = area;
        this._type = type;
        this._value = value;
        _time = Timer.SecondsSinceEpoch;
        // A null tracking URL is stored as an empty string, so x is always written.
        this._trackingUrl = (trackingUrl == null) ? "" : trackingUrl;
      }

      public override void Serialize(Attributes attr)
      {
        base.Serialize(attr);
        attr["n"] = SerializeTileId(_tileId, _tileInstance);
        attr["t"] = _time.ToString();
        attr["a"] = _adId;
        attr["e"] = _area;
        attr["y"] = _type;
        // Value and tracking URL are url-encoded, and Deserialize reverses both.
        attr["u"] = Network.UrlEncode(_value);
        attr["x"] = Network.UrlEncode(_trackingUrl);
      }

      public override void Deserialize(Attributes attr)
      {
        base.Deserialize(attr);
        DeserializeTileId(attr["n"], out _tileId, out _tileInstance);
        _time = Attributes.ToInt32(attr["t"]);
        _adId = attr["a"];
        _area = attr["e"];
        _type = attr["y"];
        _value = Network.UrlDecode(attr["u"]);
        _trackingUrl = Network.UrlDecode(attr["x"]);
      }
    }

    /// <summary>
    /// Bytes a package wrote and read since the previous sample, attributed to the package's name
    /// and instance.
    /// </summary>
    public class BandwidthMeasurement : Event, ISerializable
    {
      string _tileId;
      int _tileInstance;
      int _time;
      long _writeBytes;
      long _readBytes;

      public BandwidthMeasurement(bool deserializing) : base(NAME_BANDWIDTH, deserializing)
      {
      }

      /// <summary>
      /// Copies the counters at construction; SampleAdditionalMetrics zeroes them right after, so
      /// the next measurement covers only new traffic.
      /// </summary>
      public BandwidthMeasurement(Package package) : base(NAME_BANDWIDTH, false)
      {
        this._tileId = package.Name;
        this._tileInstance = package.Instance;
        this._writeBytes = package.WriteBytes;
        this._readBytes = package.ReadBytes;
        _time = Timer.SecondsSinceEpoch;
      }

      public override void Serialize(Attributes attr)
      {
        base.Serialize(attr);
        attr["n"] = SerializeTileId(_tileId, _tileInstance);
        attr["t"] = _time.ToString();
        attr["u"] = _writeBytes.ToString();
        attr["d"] = _readBytes.ToString();
      }

      public override void Deserialize(Attributes attr)
      {
        base.Deserialize(attr);
        DeserializeTileId(attr["n"], out _tileId, out _tileInstance);
        _time = Attributes.ToInt32(attr["t"]);
        _writeBytes = Attributes.ToInt64(attr["u"]);
        _readBytes = Attributes.ToInt64(attr["d"]);
      }
    }

    /// <summary>
    /// Battery snapshot stored with a timestamp only; state and level are read from the device at
    /// serialization time.
    /// </summary>
    public class BatteryMeasurement : Event, ISerializable
    {
      int _time;

      public BatteryMeasurement(bool deserializing) : base(NAME_BATTERY, deserializing)
      {
        // Also set when deserializing, then replaced by the stored t.
        _time = Timer.SecondsSinceEpoch;
      }

      /// <summary>
      /// s and l are not restored by Deserialize, so each serialization reports the battery as it
      /// is at that moment.
      /// </summary>
      public override void Serialize(Attributes attr)
      {
        base.Serialize(attr);
        attr["t"] = _time.ToString();
        attr["s"] = GetStateString();
        attr["l"] = GetLevelString();
      }

      public override void Deserialize(Attributes attr)
      {
        base.Deserialize(attr);
        _time = Attributes.ToInt32(attr["t"]);
      }

      /// <summary>
      /// Charging is tested first; any state other than the four named ones yields no.
      /// </summary>
      private static string GetStateString()
      {
        BatteryState state = SystemState.PowerBatteryState;

        if (state == BatteryState.Charging)
          return "chg";
        if (state == BatteryState.Critical)
          return "cri";
        if (state == BatteryState.Low)
          return "low";
        if (state == BatteryState.Normal)
          return "ok";

        return "no";
      }

      /// <summary>
      /// Maps VeryHigh, High, Medium, Low and VeryLow to 10, 8, 6, 4 and 2; any other level also
      /// yields 2.
      /// </summary>
      private static string GetLevelString()
      {
        BatteryLevel level = SystemState.PowerBatteryStrength;

        if (level == BatteryLevel.VeryHigh)
          return "10";
        if (level == BatteryLevel.High)
          return "8";
        if (level == BatteryLevel.Medium)
          return "6";
        if (level == BatteryLevel.Low)
          return "4";
        if (level == BatteryLevel.VeryLow)
          return "2";

        return "2";
      }
    }

    /// <summary>
    /// Records free physical memory; as with battery, only the time is stored and u is read live on
    /// each serialization.
    /// </summary>
    public class MemoryMeasurement : Event, ISerializable
    {
      int _time;

      /// <summary>
      /// Fields are in the order of the native structure so that GlobalMemoryStatus can fill them
      /// through the reference.
      /// </summary>
      [StructLayout(LayoutKind.Sequential)]
      internal struct MEMORYSTATUS
      {
        internal uint dwLength;
        internal uint dwMemoryLoad;
        internal uint dwTotalPhys;
        internal uint dwAvailPhys;
        internal uint dwTotalPageFile;
        internal uint dwAvailPageFile;
        internal uint dwTotalVirtual;
        internal uint dwAvailVirtual;
      }
      /// <summary>
      /// Native call from CoreDll.dll that fills the structure passed by reference.
      /// </summary>
      [DllImport("CoreDll.dll")]
      private static extern void GlobalMemoryStatus(ref MEMORYSTATUS lpBuffer);

      public MemoryMeasurement(bool deserializing) : base(NAME_MEMORY, deserializing)
      {
        _time = Timer.SecondsSinceEpoch;
      }

      public override void Serialize(Attributes attr)
      {
        base.Serialize(attr);
        attr["t"] = _time.ToString();
        attr["u"] = AvailPhysicalMemory.ToString();
      }

      public override void Deserialize(Attributes attr)
      {
        base.Deserialize(attr);
        _time = Attributes.ToInt32(attr["t"]);
      }

      private static long AvailPhysicalMemory
      {
        get
        {
          MEMORYSTATUS status = new MEMORYSTATUS();
          GlobalMemoryStatus(ref status);

          return int.Parse(status.dwAvailPhys.ToString());
        }
      }
    }

    /// <summary>
    /// Phone and platform snapshot; all attributes except t are read live when the event is
    /// serialized.
    /// </summary>
    public class PhoneMeasurement : Event, ISerializable
    {
      int _time;

      public PhoneMeasurement(bool deserializing) : base(NAME_PHONE, deserializing)
      {
        _time = Timer.SecondsSinceEpoch;
      }

      public override void Serialize(Attributes attr)
      {
        base.Serialize(attr);
        attr["t"] = _time.ToString();
        attr["d"] = GetStateString();
        attr["l"] = GetLevelString();
        attr["c"] = GetConnectionString();
        attr["p"] = GetProfileString();
      }

      public override void Deserialize(Attributes attr)
      {
        base.Deserialize(attr);
        _time = Attributes.ToInt32(attr["t"]);
      }

      private static string GetStateString()
      {
        // Example prefix: 0;<platform>:<OS version>;CLR:<runtime version>;PPC: followed by seven
        // flag letters.
        string state = "0;" + Environment.OSVersion.Platform + ":" +
                                Environment.OSVersion.Version + ";" +
                                "CLR:" + Environment.Version + ";";

        state += "PPC:";

        // Each flag is one letter whose case carries the state; radio-off and no-service use lower
        // case when true. Example: no cradle, radio on, in service, not roaming, home network,
        // GPRS, no 1xRTT gives cOSrHG_.
        state += SystemState.CradlePresent ? "C" : "c";
        state += SystemState.PhoneRadioOff ? "o" : "O";
        state += SystemState.PhoneNoService ? "s" : "S";
        state += SystemState.PhoneRoaming ? "R" : "r";
        state += SystemState.PhoneHomeService ? "H" : "h";
        state += SystemState.PhoneGprsCoverage ? "G" : "g";
        state += SystemState.Phone1xRttCoverage ? "1" : "_";

        // A null operator name becomes an empty string; the name is uppercased and XML-escaped.
        state += ":" + Util.EscapeXmlString((SystemState.PhoneOperatorName ?? "").ToUpper());

        return state;
      }

      private static string GetLevelString()
      {
        return SystemState.PhoneSignalStrength.ToString();
      }

      /// <summary>
      /// Example: 2 networks give 2: followed by the lowercased descriptions, XML-escaped as a
      /// whole.
      /// </summary>
      private static string GetConnectionString()
      {
        return Util.EscapeXmlString(SystemState.ConnectionsNetworkCount + ":" +
            SystemState.ConnectionsNetworkDescriptions.ToLower());
      }

      private static string GetProfileString()
      {
        return Util.EscapeXmlString(SystemState.PhoneProfile.ToLower());
      }
    }

    /// <summary>
    /// Builds the post body from every stored event and also prunes the store: disabled events and
    /// an already-sent Install are deleted, and each included event has its attempt count raised.
    /// </summary>
    public string ToXmlString()
    {
      // Stays true unless at least one event is appended, in which case the method returns null
      // instead of a body with no events.
      bool empty = true;
      StringBuilder xml = new StringBuilder();
      xml.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?>\n");
      xml.Append("<metrics v=\"");
      xml.Append(METRICS_VERSION);
      xml.Append("\">\n");
      IStorageNode root = GlobalStore.Root.getNode(Metrics.EVENTS_ROOT);

      CONSTRAINT.REQUIRE(root != null, "system/metrics/events node went AWOL");

      foreach (string key in root.childrenKeys)
      {
        IStorageNode node = root.getNode(key);

        // Nodes whose value is not an Event are skipped and left in place.
        Event eventObj = node.value as Event;
        if (eventObj != null)
        {
          // Deleting here, before any send, keeps disabled kinds from piling up in the store.
          if (!eventObj.Enabled ||
            (eventObj is Install && Install.Sent))
            node.remove();
          else if (!eventObj.Open)
          {
            // Counted before posting, so ResetMetrics can tell which events were in this body and
            // how often they have been tried.
            eventObj.SendAttempts++;
            xml.Append(" ");
            xml.Append(eventObj.ToXmlString());
            xml.Append("\n");
            empty = false;
          }
        }
      }
      xml.Append("</metrics>\n");
      // Callers get null when nothing was sendable, for example when every stored event is still
      // open.
      return empty ? null : xml.ToString();
    }

    /// <summary>
    /// Runs after a post: on success it deletes every event that has been included at least once;
    /// in either case it deletes events that reached the attempt limit.
    /// </summary>
    void ResetMetrics(bool afterSuccessfulSend)
    {
      IStorageNode root = GlobalStore.Root.getNode(Metrics.EVENTS_ROOT);

      CONSTRAINT.REQUIRE(root != null, "system/metrics/events node went AWOL");

      foreach (String key in root.childrenKeys)
      {
        IStorageNode node = root.getNode(key);

        Event eventObj = node.value as Event;
        if (eventObj != null)
        {
          // A successful post that carried an Install event sets the persistent flag, so later
          // ToXmlString calls delete any other Install event.
          if (afterSuccessfulSend && eventObj is Install)
            Install.Sent = true;

          // Example: after three failed posts an event has SendAttempts 3 and stays; a success
          // deletes it, while two more failures bring it to 5 and delete it.
          if ((afterSuccessfulSend && eventObj.SendAttempts > 0) ||
            (eventObj.SendAttempts >= METRICS_MAX_SEND_ATTEMPTS))
            node.remove();
        }
      }
    }

    /// <summary>
    /// Network service that runs on the metrics interval and turns the event store into one posted
    /// XML body per run.
    /// </summary>
    internal class MetricsSenderService : TextSenderService
    {
      Metrics _metrics;
      /// <summary>
      /// Serializes sampling, body building and pruning of the store across runs of this service.
      /// </summary>
      object _metricsLock = new object();

      internal MetricsSenderService(Metrics metrics,
                                           string url,
                                           string mime,
                                           TimeSpan serviceInterval,
                                           TimeSpan initialWait)
          : base(metrics, url, mime, null, serviceInterval, initialWait)
      {
        this._metrics = metrics;
      }

      /// <summary>
      /// Nothing is prepared before the request; the body is built in ProcessMessage.
      /// </summary>
      public override void PreProcessRequest(Connection connection)
      {
      }

      /// <summary>
      /// Order matters: sample, build the body (which raises attempt counts), post, then prune, so
      /// that only the events in the body count as sent.
      /// </summary>
      public override void ProcessMessage(Connection connection)
      {
        lock (_metricsLock)
        {
          SampleAdditionalMetrics();
          Text = _metrics.ToXmlString();
        }

        try
        {
          // The Text set above is the body posted here.
          PostMessage(connection);
        }
        catch (Exception e)
        {
          // On failure only events at the attempt limit are removed; the rest wait for the next
          // run.
          lock (_metricsLock)
            _metrics.ResetMetrics(false);

          throw e;
        }
        finally
        {
          // Runs whether or not the post failed, and before the success pruning below.
          base.ProcessMessage(connection);
        }

        // Reached only when the post did not throw, so events are deleted only after a successful
        // send.
        lock (_metricsLock)
          _metrics.ResetMetrics(true);
      }

      /// <summary>
      /// Adds a bandwidth event for each package with traffic, plus one memory, one battery and one
      /// phone event, on every run.
      /// </summary>
      protected void SampleAdditionalMetrics()
      {
        // Packages with no traffic since the last sample are skipped. Example: a package that read
        // 300 and wrote 200 bytes yields u=200 and d=300, and both counters return to 0.
        foreach (Package package in Package.GetPackages())
          if (package != null && (package.ReadBytes + package.WriteBytes) > 0)
          {
            new BandwidthMeasurement(package);
            package.ReadBytes = 0;
            package.WriteBytes = 0;
          }

        // Passing false gives each event an id and stores it, so it is part of the body built
        // right after.
        new MemoryMeasurement(false);
        new BatteryMeasurement(false);
        new PhoneMeasurement(false);
      }
    }
  }
}
