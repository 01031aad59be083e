using System;
using System.Linq;
using System.Net.NetworkInformation;

namespace AnimusLauncher;

/// <summary>
/// The VPN that the game's multiplayer runs over. Only tells whether its adapter is connected.
/// </summary>
public static class AnimusVPN
{
    /// <summary>
    /// Set from BypassVPN in AnimusLauncher.ini: when true, Play does not ask for the VPN.
    /// </summary>
    public static bool BypassVpn { get; set; }

    /// <summary>
    /// True when a network interface that is Up has "AnimusVPN" in its name or description.
    /// </summary>
    public static bool IsConnected() => NetworkInterface.GetAllNetworkInterfaces().Any(n =>
        n.OperationalStatus == OperationalStatus.Up
        && (n.Name.Contains("AnimusVPN", StringComparison.OrdinalIgnoreCase) || n.Description.Contains("AnimusVPN", StringComparison.OrdinalIgnoreCase)));
}
