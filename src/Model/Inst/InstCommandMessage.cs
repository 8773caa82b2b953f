/*
 * Shapes of a command for an instrument and of the stored message that carries it, whose id pairs
 * a device with that device's message number.
 */
using Brimerel.ICSCommon.Model.Metadata;

namespace Brimerel.ICSCommon.Model.Inst
{
    [SerializedToDb]
    public class InstCommand
    {
        public string CommandName { get; set; }
    }

    [SerializedToDb]
    public class CommandData
    {
    }

    /// <summary>
    /// A command queued for one device; its id is the device and the device's message number.
    /// </summary>
    [SerializedToDb]
    public class InstCommandMessage
    {
        /// <summary>
        /// The parameterless constructor lets a serializer create an instance and fill the
        /// properties afterwards.
        /// </summary>
        public InstCommandMessage()
        {
        }

        public InstCommandMessage(string deviceId, long messageId, InstCommand command)
        {
            // Example: deviceId "bench-1" and messageId 3 give an Id with DeviceId bench-1 and
            // MessageId 3. The command is kept by reference, not copied.
            Id = new InstCommandMessageId(deviceId, messageId);
            InstCommand = command;
        }

        public InstCommandMessageId Id { get; set; }
        public InstCommand InstCommand { get; set; }
    }

    public class InstCommandMessageId
    {
        public InstCommandMessageId()
        {
        }

        public InstCommandMessageId(string deviceId, long messageId)
        {
            DeviceId = deviceId;
            MessageId = messageId;
        }

        public string DeviceId { get; set; }
        public long MessageId { get; set; }
    }
}
