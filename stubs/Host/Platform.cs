// Stands in for the phone platform's start-up (Forms.Init on Android): Device.PlatformServices with the main (UI)
// thread and its timers, Device.Info, the system resources, and the store that keeps Application.Properties.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MobileTechnician;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace PhoneHost
{
    public static class Platform
    {
        /// <summary>The app's local storage (PCLStorage LocalStorage); Properties and screen PNGs are kept here too.</summary>
        public static string DataFolder { get; private set; }

        internal static MainLoop Loop;

        /// <summary>Makes Forms usable without a renderer. Call once per process; a later call only moves the data folder.</summary>
        public static void Init(string dataFolder)
        {
            DataFolder = Path.GetFullPath(dataFolder);
            Directory.CreateDirectory(DataFolder);
            PCLStorage.LocalFileSystem.LocalStoragePath = DataFolder;
            Globals.ContentBaseUrl = Devices.Env("MT_CONTENT_BASE_URL", Globals.ContentBaseUrl);
            Globals.S3ServiceUrl = Devices.Env("MT_S3_SERVICE_URL", Globals.S3ServiceUrl);
            if (Loop != null)
                return;

            SetCulture(Devices.Env("MT_LANGUAGE", "en"));    // the device's language
            Loop = new MainLoop();
            Device.PlatformServices = new Services();
            Device.Info = new ScreenInfo();
            // The idiom is always Phone in this stub, whereas Forms on Android chooses Phone or
            // Tablet from the device's screen width.
            Device.SetIdiom(TargetIdiom.Phone);
            DependencyService.Register<ISystemResourcesProvider, SystemResources>();
            DependencyService.Register<IDeserializer, PropertyStore>();
            Devices.Register();
            Host.Subscribe();
        }

        internal static void SetCulture(string code)
        {
            CultureInfo ci;
            try { ci = new CultureInfo(code); }
            catch (CultureNotFoundException) { ci = new CultureInfo("en"); }
            CultureInfo.CurrentCulture = CultureInfo.CurrentUICulture = ci;
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.DefaultThreadCurrentUICulture = ci;
        }
    }

    /// <summary>
    /// The UI thread: runs posted work in order, is the SynchronizationContext there (so awaits come back to it),
    /// and tells when it is idle (nothing queued, no async void handler or timer pending, quiet for a while).
    /// </summary>
    internal sealed class MainLoop : SynchronizationContext
    {
        readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        readonly HashSet<Timer> timers = new HashSet<Timer>();
        public readonly Thread Thread;
        int queued, operations;
        long lastWork = Environment.TickCount64;

        public MainLoop()
        {
            Thread = new Thread(Run) { IsBackground = true, Name = "main" };
            Thread.Start();
        }

        void Run()
        {
            SetSynchronizationContext(this);
            foreach (var action in queue.GetConsumingEnumerable())
            {
                try { action(); }
                catch (Exception e) { Host.Log("[crash] " + e); }
                if (Volatile.Read(ref queued) == 1)
                {
                    try { Host.PageCheck(); }
                    catch (Exception e) { Host.Log("[crash] " + e); }
                }
                Volatile.Write(ref lastWork, Environment.TickCount64);
                Interlocked.Decrement(ref queued);
            }
        }

        public void Post(Action action)
        {
            Interlocked.Increment(ref queued);
            queue.Add(action);
        }

        public override void Post(SendOrPostCallback d, object state) => Post(() => d(state));

        public override void Send(SendOrPostCallback d, object state) => Invoke(() => { d(state); return 0; });

        public override void OperationStarted() => Interlocked.Increment(ref operations);

        public override void OperationCompleted() => Interlocked.Decrement(ref operations);

        public override SynchronizationContext CreateCopy() => this;

        /// <summary>Runs f on the main thread and waits for its result.</summary>
        public T Invoke<T>(Func<T> f)
        {
            if (Thread.CurrentThread == Thread)
                return f();
            var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            Post(() =>
            {
                try { done.SetResult(f()); }
                catch (Exception e) { done.SetException(e); }
            });
            return done.Task.GetAwaiter().GetResult();
        }

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Timer timer = null;
            timer = new Timer(_ => Post(() =>
            {
                bool again = false;
                try { again = callback(); }
                finally
                {
                    if (again)
                        timer.Change(interval, Timeout.InfiniteTimeSpan);
                    else
                        lock (timers) { timers.Remove(timer); timer.Dispose(); }
                }
            }));
            lock (timers) timers.Add(timer);
            timer.Change(interval, Timeout.InfiniteTimeSpan);
        }

        /// <summary>Waits until idle; false if still busy after maxMs. An open dialog counts as idle.</summary>
        public bool WaitIdle(int quietMs, int maxMs, Func<bool> dialogOpen)
        {
            var start = Environment.TickCount64;
            while (true)
            {
                Thread.Sleep(10);
                var now = Environment.TickCount64;
                bool quiet = Volatile.Read(ref queued) == 0 && now - Volatile.Read(ref lastWork) >= quietMs;
                bool pending;
                lock (timers) pending = Volatile.Read(ref operations) > 0 || timers.Count > 0;
                if (quiet && (!pending || dialogOpen()))
                    return true;
                if (now - start > maxMs)
                    return false;
            }
        }
    }

    internal sealed class Services : IPlatformServices
    {
        public bool IsInvokeRequired => Thread.CurrentThread != Platform.Loop.Thread;

        public string RuntimePlatform => Device.Android;

        /// <summary>
        /// Always Light in this stub, whereas Forms on Android reports Dark or Light from the
        /// system's night mode setting.
        /// </summary>
        public OSAppTheme RequestedTheme => OSAppTheme.Light;

        public void BeginInvokeOnMainThread(Action action) => Platform.Loop.Post(action);

        public void StartTimer(TimeSpan interval, Func<bool> callback) => Platform.Loop.StartTimer(interval, callback);

        public Ticker CreateTicker() => new LoopTicker();

        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

        public string GetHash(string input) => GetMD5Hash(input);

        public string GetMD5Hash(string input) =>
            string.Concat(MD5.HashData(Encoding.UTF8.GetBytes(input)).Select(b => b.ToString("x2")));

        // Android's sizes in dp.
        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
        {
            switch (size)
            {
                case NamedSize.Micro: return 10;
                case NamedSize.Small: return 14;
                case NamedSize.Medium: return 17;
                case NamedSize.Large: return 22;
                case NamedSize.Body: return 16;
                case NamedSize.Caption: return 12;
                case NamedSize.Title: return 24;
                case NamedSize.Subtitle: return 16;
                case NamedSize.Header: return 96;
                default: return 14;
            }
        }

        public Color GetNamedColor(string name) => Color.Default;

        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) =>
            new HttpClient().GetStreamAsync(uri, cancellationToken);

        /// <summary>
        /// Throws in this stub, whereas Forms on Android returns a wrapper over the app's isolated
        /// storage.
        /// </summary>
        public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException();

        /// <summary>
        /// Only writes the address to the log, whereas Forms on Android starts an activity to open
        /// it.
        /// </summary>
        public void OpenUriAction(Uri uri) => Host.Log("[open] " + uri);

        public void QuitApplication() => Host.Log("[quit]");

        /// <summary>
        /// Every view measures as an empty size request in this stub, whereas Forms on Android asks
        /// the view's renderer to measure it.
        /// </summary>
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest();
    }

    // Animation frames, posted to the main thread while an animation runs.
    internal sealed class LoopTicker : Ticker
    {
        Timer timer;

        protected override void EnableTimer() =>
            timer = new Timer(_ => Platform.Loop.Post(() => SendSignals()), null, 16, 16);

        protected override void DisableTimer()
        {
            timer?.Dispose();
            timer = null;
        }
    }

    internal sealed class ScreenInfo : DeviceInfo
    {
        public override Size PixelScreenSize => ScaledScreenSize;

        public override Size ScaledScreenSize => new Size(Devices.Screen.W, Devices.Screen.H);

        /// <summary>
        /// The scale is fixed at 1 in this stub, so pixel and scaled sizes are equal, whereas on
        /// Android it is the display density and the pixel size is the scaled size times that
        /// density.
        /// </summary>
        public override double ScalingFactor => 1;
    }

    internal sealed class SystemResources : ISystemResourcesProvider
    {
        /// <summary>
        /// Returns an empty dictionary in this stub, whereas Forms on Android fills it with the
        /// named text styles that Device.Styles refers to.
        /// </summary>
        public IResourceDictionary GetSystemResources() => new ResourceDictionary();
    }

    /// <summary>Keeps Application.Properties in DataFolder/Properties.xml, value types kept (as Forms does on Android).</summary>
    internal sealed class PropertyStore : IDeserializer
    {
        static readonly DataContractSerializer Serializer = new DataContractSerializer(typeof(Dictionary<string, object>));

        static string FilePath => Path.Combine(Platform.DataFolder, "Properties.xml");

        public Task<IDictionary<string, object>> DeserializePropertiesAsync()
        {
            lock (Serializer)
            {
                if (!File.Exists(FilePath))
                    return Task.FromResult<IDictionary<string, object>>(null);
                using (var stream = File.OpenRead(FilePath))
                    return Task.FromResult((IDictionary<string, object>)Serializer.ReadObject(stream));
            }
        }

        public Task SerializePropertiesAsync(IDictionary<string, object> properties)
        {
            lock (Serializer)
            {
                var temp = FilePath + ".tmp";
                using (var stream = File.Create(temp))
                    Serializer.WriteObject(stream, new Dictionary<string, object>(properties));
                File.Move(temp, FilePath, true);
            }
            return Task.CompletedTask;
        }
    }
}
