/*
 * Holds one discovered emulator instance: its id, display label, numeric index and brand string.
 */
using Microsoft.Win32;
using MProcessClient.Models;

namespace MProcessClient.Services;

public class DiscoveredInstance
{
    public string InstanceId { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public int Index { get; set; } = 0;
    public string Brand { get; set; } = ""; // "leidian", "nox", "mumu"
}
