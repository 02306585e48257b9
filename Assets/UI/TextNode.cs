/*
 * A chat message row that holds text or an image and shows delivery status. Setting Text or Image
 * resizes the row's height to fit. While tracking a packet, Update moves the status from Sending
 * to Delivered, and a read notice from SocketManager, matched by server ID, marks it Read. Nodes
 * compare by MessageID for sorting.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;

public class TextNode : MonoBehaviour, IComparer<TextNode>
{
    public Text TextField;
    public RectTransform AvatarPanel;
    public RawImage ImageField;
    public Text MessageStatus;

    public ImageViewer ViewerPrefab;
    public enum MessageState
    {
        Sending,
        Delivered,
        Read
    }

    protected MessageState m_status;
    protected MessagePacket m_packet;
    protected bool m_trackStatus = false;

    public void SetPacket(MessagePacket packet)
    {
        m_packet = packet;
    }

    public void TrackPacket(MessagePacket packet)
    {
        m_packet = packet;
        m_trackStatus = true;

        // Subscribes for read notices, and OnDestroy unsubscribes; the handler keeps working after
        // Update stops tracking at Delivered.
        SocketManager.Instance.OnMessageRead += HandleOnMessageRead;
    }

    void HandleOnMessageRead (object sender, EventArgs e)
    {
        if (m_packet == null) return;
        // The event's sender carries the message's server ID as a string.
        string id = (string)sender;
        if (id == m_packet.ServerID)
        {
            PacketState = MessageState.Read;
            m_trackStatus = false;
            m_packet.Read = true;
        }
    }

    public void ShowFullScreenImage()
    {
        if (ImageField.texture != null)
        {
            UIState myUI = GetComponentInParent<UIState>();
            // Pushes an ImageViewer onto the parent state's manager and hands it this node's
            // texture.
            ImageViewer viewer = myUI.Manager.Push(ViewerPrefab) as ImageViewer;
            viewer.Image = ImageField.texture as Texture2D;
        }
    }

    // Update is called once per frame
    void Update()
    {
        if (!m_trackStatus || m_packet == null || PacketState == MessageState.Read) return;

        if (!m_packet.Registered || m_packet.Syncing)
        {
            PacketState = MessageState.Sending;
        }
        else
        {
            if (m_packet.Read)
            {
                PacketState = MessageState.Read;
            }
            else
            {
                // Delivered ends polling; a later Read arrives through HandleOnMessageRead
                // instead.
                PacketState = MessageState.Delivered;
                m_trackStatus = false;
            }
        }
    }

    void OnDestroy()
    {
        if (Image != null)
        {
            // Destroys the texture shown in ImageField along with the node.
            Destroy(Image);
        }

        SocketManager.Instance.OnMessageRead -= HandleOnMessageRead;
    }

    public string Text
    {
        get
        {
            return TextField.text;
        }
        set
        {
            //this regex matches any emoji - so we replace it because we can't render emoji :(
            string newValue = Regex.Replace(value, @"\p{Cs}", "<b>emoji!</b>");

            //if the user just sent an emoji, avoid clumping a ton of same emoji
            newValue = newValue.Replace("<b>emoji!</b><b>emoji!</b>", "<b>emoji!</b>");

            // Each surrogate code unit becomes a tag, so a single emoji yields two tags, which the
            // line above merges into one.
            TextField.text = newValue.Trim();
            // Estimates 20 characters per line plus one per newline in the original value: 45
            // characters with no newlines gives 3 lines and a height of 45*3+35 = 170; empty text
            // still gets 1 line, so 80.
            int lines = (Mathf.CeilToInt(Convert.ToSingle(TextField.text.Length) / 20));
            char[] characters = value.ToCharArray();
            foreach (char character in characters)
            {
                if (character == '\n' || character == '\r')
                {
                    lines += 1;
                }
            }
            if (lines == 0) lines = 1; //min height is 1 line of text
            Height = 45 * (lines) + 35;
        }
    }

    public Texture2D Image
    {
        get
        {
            return ImageField.texture as Texture2D;
        }
        set
        {
            ImageField.enabled = true;
            ImageField.texture = value;
            // Fits the image to the field's current width while keeping its aspect: width 300 with
            // a 600x400 texture scales by 0.5 to height 200, which also becomes the row height.
            float width = ImageField.rectTransform.rect.width;
            float widthScale = width / value.width;
            float height = value.height * widthScale;
            ImageField.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
            Height = height;
            // Repeats the same sizing after 0.033 seconds, using the rect width at that time.
            StartCoroutine(ResetImageSizeInSeconds(value, 0.033f));
        }
    }

    IEnumerator ResetImageSizeInSeconds(Texture2D texture, float seconds)
    {
        yield return new WaitForSeconds(seconds);
        float width = ImageField.rectTransform.rect.width;
        float widthScale = width / texture.width;
        float height = texture.height * widthScale;
        ImageField.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
        Height = height;
    }

    public float Height
    {
        get
        {
            return (transform as RectTransform).rect.height;
        }
        set
        {
            (transform as RectTransform).SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, value);
        }
    }

    public DateTime Timestamp { get; set; }
    public MessageState PacketState
    {
        get
        {
            return m_status;
        }
        set
        {
            // Only a real change rewrites the label, shown as the upper-cased state name such as
            // DELIVERED; since m_status starts as Sending, setting Sending first leaves the label
            // untouched.
            if (m_status == value) return;
            m_status = value;
            MessageStatus.text = value.ToString().ToUpper();
        }
    }
    public long MessageID { get; set; }

    public int Compare(TextNode x, TextNode y)
    {
        return x.MessageID.CompareTo(y.MessageID);
    }
}
