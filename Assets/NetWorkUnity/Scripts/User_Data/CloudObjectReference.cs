using Parse;

/// <summary>
/// A reference from one synced object to another: the app's object, its server object, or just its id.
/// </summary>
public class CloudObjectReference
{
    private SyncObject m_appObject;
    private string m_serverID = string.Empty;

    public ParseObject ServerObject { get; set; }

    public CloudObjectReference()
    {
    }

    public CloudObjectReference(SyncObject appObject)
    {
        m_appObject = appObject;
    }

    public CloudObjectReference(string id, ParseObject serverObject)
    {
        m_serverID = id;
        ServerObject = serverObject;
    }

    public SyncObject AppObject
    {
        get { return m_appObject; }
        set
        {
            // A new app object drops the cached server object, which belonged to the old one.
            if (m_appObject != value)
            {
                ServerObject = null;
            }
            m_appObject = value;
        }
    }

    public string ServerID
    {
        // The app object's id is used when there is one; m_serverID is only the fallback for
        // id-only references.
        get { return m_appObject != null ? m_appObject.ServerID : m_serverID; }
        set
        {
            // Writes both places so the id reads the same whether or not an app object is
            // attached.
            m_serverID = value;
            if (m_appObject != null)
            {
                m_appObject.ServerID = value;
            }
        }
    }
}
