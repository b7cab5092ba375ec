/*
 * States of an item in the discovery inbox, from Pending to Onboarded or Ignored.
 */
namespace AlveTia.Core.Models;

public enum DiscoveryInboxStatus
{
    Pending,
    Existing,
    Onboarded,
    Ignored
}
