using UnityEngine;

/// <summary>
/// One chat message (text or picture) in a ChatGroup.
/// </summary>
public class MessagePacket : SyncObject
{
    public MessagePacket()
    {
        Sender = Sender;
        ChatGroup = ChatGroup;
        Message = Message;
        Read = Read;
        MessageID = MessageID;
    }

    public CloudObjectReference Sender { get { return Get<CloudObjectReference>("Sender", new CloudObjectReference(new DIVRCard())); } set { Set("Sender", value); } }

    public CloudObjectReference ChatGroup { get { return Get<CloudObjectReference>("ChatGroup", new CloudObjectReference(new ChatGroup())); } set { Set("ChatGroup", value); } }

    public string Message { get { return Get<string>("Message", string.Empty); } set { Set("Message", value); } }

    public CloudFileReference Image { get { return Get<CloudFileReference>("Image", new CloudFileReference()); } set { Set("Image", value); } }

    public bool Read { get { return Get<bool>("Read", false); } set { Set("Read", value); } }

    public long MessageID { get { return Get<long>("MessageID", 0L); } set { Set("MessageID", value); } }

    public bool SentFromThisUser
    {
        get { return Sender.ServerID == User.Instance.Profile.ServerID; }
    }
}
