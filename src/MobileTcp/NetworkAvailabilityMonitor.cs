/*
 * Tracks whether this machine has usable network access and raises events when that changes. Three
 * sources feed the same Evaluate step: OS availability changes, address changes and a 2-second
 * poll. Each runs ProbeNetworkAvailable and compares the result with the stored Unknown, Up or
 * Down state. EnsureStarted and Stop use an interlocked flag so that only one start or stop takes
 * effect. Handler exceptions are logged instead of escaping into the event or poll threads.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace PigeonChat.MobileTcp;

/// <summary>
/// 本机网络可用性的单一来源。
/// 从无网变为可用时触发 NetworkBecameAvailable。
/// </summary>
public static class NetworkAvailabilityMonitor
{
    private const int StateUnknown = 0;
    private const int StateUp = 1;
    private const int StateDown = 2;
    private const int AvailabilityPollIntervalMs = 2000;

    private static readonly object SyncRoot = new();
    /// <summary>
    /// 1 while started and 0 while stopped; changed only through Interlocked.Exchange.
    /// </summary>
    private static int _started;
    /// <summary>
    /// Holds StateUnknown, StateUp or StateDown; written under SyncRoot.
    /// </summary>
    private static int _availabilityState;
    private static CancellationTokenSource? _pollCts;

    public static event Action? NetworkBecameAvailable;
    public static event Action? NetworkBecameUnavailable;
    public static event Action<bool>? NetworkAvailabilityChanged;

    public static bool IsNetworkAvailable => ProbeNetworkAvailable();

    public static void EnsureStarted()
    {
        // Only the call that flips the flag from 0 to 1 goes on; later calls return at once.
        if (Interlocked.Exchange(ref _started, 1) == 1)
        {
            return;
        }

        lock (SyncRoot)
        {
            // The first state comes from a probe before the handlers are attached, so an early
            // event compares against a real Up or Down value.
            _availabilityState = ProbeNetworkAvailable() ? StateUp : StateDown;
            NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
            NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;
            _pollCts = new CancellationTokenSource();
            // The poll loop is not awaited; it runs until _pollCts is cancelled in Stop.
            _ = PollLoopAsync(_pollCts.Token);
        }

        MobileTcpDebugLoginService.LogStatic($"network monitor started, available={_availabilityState == StateUp}.");
    }

    public static void Stop()
    {
        if (Interlocked.Exchange(ref _started, 0) == 0)
        {
            return;
        }

        lock (SyncRoot)
        {
            NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;
            NetworkChange.NetworkAddressChanged -= OnNetworkAddressChanged;
            _pollCts?.Cancel();
            _pollCts?.Dispose();
            _pollCts = null;
            // After Stop the state is Unknown, so the next Evaluate always logs and raises the
            // change event.
            _availabilityState = StateUnknown;
        }
    }

    public static void Refresh(string reason = "manual")
    {
        Evaluate(reason, ProbeNetworkAvailable());
    }

    private static void OnNetworkAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs e)
    {
        Evaluate("availability-event", ProbeNetworkAvailable());
    }

    private static void OnNetworkAddressChanged(object? sender, EventArgs e)
    {
        Evaluate("address", ProbeNetworkAvailable());
    }

    private static async Task PollLoopAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(TimeSpan.FromMilliseconds(AvailabilityPollIntervalMs), cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            Evaluate("poll", ProbeNetworkAvailable());
        }
    }

    private static void Evaluate(string reason, bool availableNow)
    {
        int previous;
        lock (SyncRoot)
        {
            previous = _availabilityState;
            _availabilityState = availableNow ? StateUp : StateDown;
        }

        // A repeated Up or Down is ignored; only a real change, or the first result after Unknown,
        // goes on to the events.
        if (previous == _availabilityState && previous != StateUnknown)
        {
            return;
        }

        MobileTcpDebugLoginService.LogStatic($"network state {Describe(previous)} -> {Describe(_availabilityState)} ({reason}).");

        try
        {
            // NetworkAvailabilityChanged fires on every change that gets here, including the first
            // result after Unknown.
            NetworkAvailabilityChanged?.Invoke(availableNow);
        }
        catch (Exception ex)
        {
            MobileTcpDebugLoginService.LogStatic("network AvailabilityChanged handler error: " + ex.Message);
        }

        // NetworkBecameAvailable fires only on Down to Up; Unknown to Up raises just the general
        // change event.
        if (previous == StateDown && availableNow)
        {
            Raise(NetworkBecameAvailable);
            return;
        }

        // NetworkBecameUnavailable fires on Up to Down and also on Unknown to Down.
        if (!availableNow && previous is StateUp or StateUnknown)
        {
            Raise(NetworkBecameUnavailable);
        }
    }

    private static string Describe(int state)
    {
        return state switch
        {
            StateUp => "up",
            StateDown => "down",
            _ => "unknown"
        };
    }

    /// <summary>
    /// Returns true when the OS reports a network and some interface that is up, not loopback,
    /// tunnel or likely virtual has a usable IPv4 address. An IPv4 gateway returns at once; such an
    /// interface without a gateway still counts once the loop ends. If the probe throws, the OS
    /// flag is used, and true is returned when even that fails.
    /// </summary>
    private static bool ProbeNetworkAvailable()
    {
        try
        {
            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                return false;
            }

            var sawNonVirtualInterface = false;
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up)
                {
                    continue;
                }

                if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback ||
                    nic.NetworkInterfaceType == NetworkInterfaceType.Tunnel)
                {
                    continue;
                }

                if (IsLikelyVirtualAdapter(nic.Name + " " + nic.Description))
                {
                    continue;
                }

                IPInterfaceProperties props;
                try
                {
                    props = nic.GetIPProperties();
                }
                catch
                {
                    continue;
                }

                // Link-local 169.254.x.x addresses are excluded, since they only show that no
                // address was assigned.
                var hasPublicIpv4 = props.UnicastAddresses.Any(u =>
                    u.Address.AddressFamily == AddressFamily.InterNetwork &&
                    !IPAddress.IsLoopback(u.Address) &&
                    !IsApipa(u.Address));

                if (!hasPublicIpv4)
                {
                    continue;
                }

                sawNonVirtualInterface = true;
                var hasGateway = props.GatewayAddresses.Any(g =>
                    g.Address is not null &&
                    g.Address.AddressFamily == AddressFamily.InterNetwork &&
                    !Equals(IPAddress.Any, g.Address) &&
                    !Equals(IPAddress.None, g.Address));

                if (hasGateway)
                {
                    return true;
                }
            }

            return sawNonVirtualInterface;
        }
        catch
        {
            try
            {
                return NetworkInterface.GetIsNetworkAvailable();
            }
            catch
            {
                return true;
            }
        }
    }

    private static bool IsApipa(IPAddress address)
    {
        var bytes = address.GetAddressBytes();
        return bytes.Length == 4 && bytes[0] == 169 && bytes[1] == 254;
    }

    private static bool IsLikelyVirtualAdapter(string? label)
    {
        if (string.IsNullOrWhiteSpace(label))
        {
            return false;
        }

        // The label is the adapter name plus its description, matched case-insensitively by
        // substring, so "VMware Network Adapter" matches "vmware".
        ReadOnlySpan<string> hints =
        [
            "virtual", "vmware", "vbox", "virtualbox", "hyper-v", "hyperv", "vethernet", "docker", "wsl",
            "loopback", "bluetooth", "isatap", "teredo", "microsoft wi-fi direct", "hosted network",
            "tap-windows", "radmin", "npcap", "pseudo"
        ];

        foreach (var hint in hints)
        {
            if (label.Contains(hint, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Exceptions from a handler are logged and not rethrown, so Evaluate and the poll loop keep
    /// running.
    /// </summary>
    private static void Raise(Action? handler)
    {
        try
        {
            handler?.Invoke();
        }
        catch (Exception ex)
        {
            MobileTcpDebugLoginService.LogStatic("network monitor handler error: " + ex.Message);
        }
    }
}
