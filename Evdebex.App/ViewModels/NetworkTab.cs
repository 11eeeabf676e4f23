/*
 * Names the network page's tabs: DNS, troubleshooting and Discord.
 */
using System.Net.NetworkInformation;
using Evdebex.Network;

namespace Evdebex.App.ViewModels;

public enum NetworkTab { Dns, Troubleshoot, Discord }
