// Stand-in for the NTwain TWAIN library. The TWAIN Data Source Manager is a device layer
// that is not available here, so this stand-in finds no data source; ScannerFactory then
// falls through to WIA or file import.

using NTwain.Data;

namespace NTwain.Data
{
    public sealed class TWIdentity
    {
        private TWIdentity(string productName, string version)
        {
            ProductName = productName;
            Version = version;
        }

        public string ProductName { get; }
        public string Version { get; }
        public DataGroups SupportedGroups { get; private init; }

        public static TWIdentity CreateFromAssembly(DataGroups supportedGroups, System.Reflection.Assembly assembly)
        {
            var name = assembly.GetName();
            return new TWIdentity(name.Name ?? string.Empty, name.Version?.ToString() ?? string.Empty)
            {
                SupportedGroups = supportedGroups
            };
        }
    }

    [Flags]
    public enum DataGroups
    {
        None = 0,
        Control = 1,
        Image = 2
    }

    public enum ReturnCode
    {
        Success,
        Failure,
        Cancel
    }

    public enum BoolType
    {
        False,
        True
    }

    public enum PixelType
    {
        BlackWhite,
        Gray,
        RGB
    }

    public readonly struct TWFix32
    {
        private readonly float _value;

        private TWFix32(float value) => _value = value;

        public static implicit operator TWFix32(float value) => new(value);
        public static implicit operator float(TWFix32 fix) => fix._value;
    }
}

namespace NTwain
{
    public class TwainSession
    {
        private readonly TWIdentity _appId;

        public TwainSession(TWIdentity appId)
        {
            _appId = appId;
        }

        // No data source ever exists here, so these events are never raised.
#pragma warning disable CS0067
        public event EventHandler<DataTransferredEventArgs>? DataTransferred;
        public event EventHandler<TransferReadyEventArgs>? TransferReady;
        public event EventHandler? SourceDisabled;
#pragma warning restore CS0067

        /// <summary>Opens the session: the manager is present but has no sources.</summary>
        public ReturnCode Open() => ReturnCode.Success;

        public ReturnCode Close() => ReturnCode.Success;

        /// <summary>No device here, so no sources.</summary>
        public IEnumerable<DataSource> GetSources() => Enumerable.Empty<DataSource>();

        /// <summary>No sources to choose from, so the chooser always comes back empty.</summary>
        public DataSource? ShowSourceSelector() => null;
    }

    public class DataSource
    {
        internal DataSource(string name)
        {
            Name = name;
        }

        public string Name { get; }
        public bool IsOpen { get; private set; }
        public Capabilities Capabilities { get; } = new();

        /// <summary>
        /// In this stub Open only sets IsOpen and returns Success; NTwain asks the TWAIN source
        /// manager to open the device, and that can fail.
        /// </summary>
        public ReturnCode Open()
        {
            IsOpen = true;
            return ReturnCode.Success;
        }

        public ReturnCode Close()
        {
            IsOpen = false;
            return ReturnCode.Success;
        }

        /// <summary>
        /// This stub ignores the mode, the modal flag and the window handle, and it starts no
        /// transfer, so TransferReady and DataTransferred never follow. In NTwain, enabling the
        /// source begins the scan.
        /// </summary>
        public ReturnCode Enable(SourceEnableMode mode, bool modal, IntPtr windowHandle)
        {
            return IsOpen ? ReturnCode.Success : ReturnCode.Failure;
        }
    }

    public class Capabilities
    {
        public Capability<int> CapXferCount { get; } = new();
        public Capability<BoolType> CapDuplexEnabled { get; } = new();
        public Capability<TWFix32> ICapXResolution { get; } = new();
        public Capability<TWFix32> ICapYResolution { get; } = new();
        public Capability<PixelType> ICapPixelType { get; } = new();
    }

    public class Capability<T>
    {
        private bool _hasValue;
        private T? _value;

        /// <summary>
        /// In this stub GetValues returns only the last value set, or nothing before any SetValue;
        /// NTwain queries the device for the values it supports.
        /// </summary>
        public IEnumerable<T> GetValues()
        {
            return _hasValue ? new[] { _value! } : Enumerable.Empty<T>();
        }

        /// <summary>
        /// This stub always succeeds and only stores the value; NTwain sends the value to the
        /// source, which may reject it.
        /// </summary>
        public ReturnCode SetValue(T value)
        {
            _value = value;
            _hasValue = true;
            return ReturnCode.Success;
        }
    }

    public enum SourceEnableMode
    {
        NoUI,
        ShowUI
    }

    public class DataTransferredEventArgs : EventArgs
    {
        private readonly Stream? _nativeImageStream;

        internal DataTransferredEventArgs(Stream? nativeImageStream)
        {
            _nativeImageStream = nativeImageStream;
        }

        public Stream? GetNativeImageStream() => _nativeImageStream;
    }

    public class TransferReadyEventArgs : EventArgs
    {
        public bool CancelAll { get; set; }
    }
}
