/*
 * A message that carries a change-type string for container changes.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace AlveTia.App.Messages;

public class ContainersChangedMessage : ValueChangedMessage<string>
{
    public ContainersChangedMessage(string changeType) : base(changeType) { }
}
