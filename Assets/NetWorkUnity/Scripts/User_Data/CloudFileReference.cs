using System;
using System.Net.Http;
using System.Threading.Tasks;
using UnityEngine;
using Parse;

/// <summary>
/// A file held by a synced object: local bytes to upload, or a URL to download from.
/// </summary>
public class CloudFileReference
{
    // The callers wait for different names of the same two states: not loaded, and loaded
    public enum FileStatus
    {
        None,
        NotStarted = None,
        Remote = None,
        Uploaded = None,
        PreparingRequest,
        Loading,
        /// <summary>
        /// Completed and Syncronized share Loading's value, so a status of Loading already reads as
        /// Completed.
        /// </summary>
        Completed = Loading,
        Syncronized = Loading
    }

    private static readonly HttpClient s_http = new HttpClient();

    private string m_url = string.Empty;
    private Texture2D m_texture;

    public string Filename { get; set; }
    public byte[] Bytes { get; set; }
    public ParseFile ServerFile { get; set; }
    public FileStatus Status { get; set; }

    public CloudFileReference()
    {
        Filename = string.Empty;
    }

    public CloudFileReference(string url) : this()
    {
        m_url = url;
    }

    public CloudFileReference(string filename, Texture2D texture)
    {
        Filename = filename + ".png";
        m_texture = texture;
        Bytes = texture.EncodeToPNG();
        Status = FileStatus.Completed;
    }

    public string URL
    {
        get
        {
            // A saved server file's URL takes precedence over the one given to the constructor.
            if (ServerFile != null && ServerFile.Url != null)
            {
                return ServerFile.Url.AbsoluteUri;
            }
            return m_url;
        }
    }

    public void Request()
    {
        // A second call during a download is ignored. A call after it finishes downloads again.
        if (URL == string.Empty || Status == FileStatus.PreparingRequest)
        {
            return;
        }

        Status = FileStatus.PreparingRequest;
        // The URL is read once here, so the background task never reads ServerFile.
        string url = URL;
        Task.Run(async () =>
        {
            try
            {
                Bytes = await s_http.GetByteArrayAsync(url);
                // The old texture is dropped so AsTexture decodes the new bytes.
                m_texture = null;
            }
            catch (Exception e)
            {
                Debug.LogError("Download of " + url + " failed: " + e.Message);
            }
            // Status becomes Completed even when the download fails, with Bytes unchanged, so
            // anything waiting for Completed still stops.
            Status = FileStatus.Completed;
        });
    }

    public Texture2D AsTexture
    {
        get
        {
            if (m_texture == null && Bytes != null && Bytes.Length > 0)
            {
                // 2x2 is only a starting size; LoadImage resizes the texture to the decoded image.
                m_texture = new Texture2D(2, 2);
                m_texture.LoadImage(Bytes);
            }
            return m_texture;
        }
    }
}
