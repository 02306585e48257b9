/*
 * Keeps app-side SyncObject instances in step with Parse backend records, and runs queries and
 * cloud functions for them. RegisterObject pairs each SyncObject with a ParseObject in m_syncList.
 * It either saves a new record or loads one by ServerID, then pushes or pulls depending on Dirty.
 * Each frame Update starts a push coroutine for every registered object that is Dirty and not
 * Syncing. Queries hand callers lists of ObjectIds, and the fetched ParseObjects go into
 * m_cachedObjects for later lookups. Network tasks are polled once per frame inside coroutines, so
 * callbacks run on Unity's main thread.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
using Parse;

public class Server : MonoBehaviour 
{
	// Keys
	public const string OwnedByKey = "OwnedBy";

    /// <summary>
    /// Invoked when a refresh, sync or cloud function finishes; failed is true when the underlying
    /// save or fetch faulted, and obj is null for cloud-function calls.
    /// </summary>
    public delegate void NetworkCallback(SyncObject obj, bool failed);
    /// <summary>
    /// Receives the ObjectIds of the matched records; on failure the field and custom queries pass
    /// an empty list while the location query passes null.
    /// </summary>
    public delegate void QueryCompleteCallback(List<string> serverIDs);

    /// <summary>
    /// Set in Awake; the static ConvertIDToObject goes through it, so a Server must have awoken
    /// before that helper is called.
    /// </summary>
    public static Server Instance { get; set; }

    /// <summary>
    /// Registered objects and the ParseObject each is saved through, keyed by the SyncObject
    /// instance; Update scans these keys every frame looking for dirty entries.
    /// </summary>
    private Dictionary<SyncObject, ParseObject> m_syncList = new Dictionary<SyncObject, ParseObject>();
    /// <summary>
    /// ParseObjects seen in query results, fetches and loaded sub-references, keyed by ObjectId;
    /// the query paths overwrite an existing entry so the most recently returned copy wins.
    /// </summary>
    private Dictionary<string, ParseObject> m_cachedObjects = new Dictionary<string, ParseObject>();
    /// <summary>
    /// Scratch list for Update: dirty objects are collected first, and coroutines are started only
    /// after the enumeration of m_syncList's keys has finished.
    /// </summary>
    private List<SyncObject> m_dirtyObjects = new List<SyncObject>();

    // Use this for initialization
    void Awake() 
	{
        // Set in Awake rather than Start so other components' Start methods can already reach
        // Server.Instance.
        Instance = this;
	}

    void Start()
    {
        // Fire-and-forget: the returned task is not awaited, so later calls can begin before it
        // completes.
        ParseUser.EnableRevocableSessionAsync();
    }

    /// <summary>
    /// Returns the cached ParseObject when the ID has been seen, otherwise an object created from
    /// the ID alone without its fields, so the result can serve as a reference but may carry no
    /// data.
    /// </summary>
    public static ParseObject ConvertIDToObject(string id)
    {
        if ( Instance.m_cachedObjects.ContainsKey(id) )
        {
            return Instance.m_cachedObjects[id];
        }
        else
        {
            return ParseObject.CreateWithoutData<ParseObject>(id);
        }
    }

    void OnApplicationFocus(bool focused)
    {
        // Each time the app regains focus it records an app-open event and refreshes remote
        // config; neither task is awaited.
        if (focused)
        {
            ParseAnalytics.TrackAppOpenedAsync();

            ParseConfig.GetAsync();
        }
    }

    /// <summary>
    /// Dropping the entry makes later lookups fall back to m_syncList or to a fresh pointer object;
    /// an unknown ID is simply ignored.
    /// </summary>
    public void ClearCacheForObject(string id)
    {
        if ( m_cachedObjects.ContainsKey(id) )
        {
            m_cachedObjects.Remove(id);
        }
    }

    #region Retrieval/Search
    
    /// <summary>
    /// Convenience overload that wraps a single Equals condition in an array and runs the shared
    /// query coroutine.
    /// </summary>
    public void FindObjectByField(string objectClass, string field, object matchingValue, QueryCompleteCallback callback)
    {
        QueryPair[] queries = new QueryPair[]
        {
            new QueryPair(field, matchingValue, QueryPair.QueryType.Equals)
        };

        StartCoroutine(DoFindObjectByField(objectClass, queries, callback));
    }

    /// <summary>
    /// Takes one prebuilt condition, so any QueryType can be used, not only Equals.
    /// </summary>
    public void FindObjectByField(string objectClass, QueryPair query,QueryCompleteCallback callback)
    {
        QueryPair[] queries = new QueryPair[]
        {
            query
        };

        StartCoroutine(DoFindObjectByField(objectClass, queries, callback));
    }

    /// <summary>
    /// Every pair narrows the same query, so all conditions must hold for a record to match.
    /// </summary>
    public void FindObjectByField(string objectClass, QueryPair[] queries, QueryCompleteCallback callback)
    {
        StartCoroutine(DoFindObjectByField(objectClass, queries, callback));
    }

    /// <summary>
    /// Adds each QueryPair as a where-clause; ref is needed because the Parse query builders return
    /// a new query instead of changing the one they are called on. A SyncObject value is swapped
    /// for its ParseObject, looking in the cache first and then m_syncList, so the backend compares
    /// pointers. A null value is skipped with an error unless the pair is NotEqual, which accepts
    /// null.
    /// </summary>
    private void ApplyQueryPairs(QueryPair[] queries, ref ParseQuery<ParseObject> query)
    {
        // Add any additional qualifications
        foreach (QueryPair pair in queries)
        {
            object queryVal = pair.Value;
            if ( queryVal is SyncObject )
            {
                SyncObject syncObj = pair.Value as SyncObject;
                if ( m_cachedObjects.ContainsKey(syncObj.ServerID) )
                {
                    queryVal = m_cachedObjects[syncObj.ServerID]; // Special case for pointers
                }
                else if (m_syncList.ContainsKey(syncObj))
                {
                    queryVal = m_syncList[syncObj]; // Special case for pointers
                }
            }

            if (queryVal == null && pair.EvalType != QueryPair.QueryType.NotEqual)
            {
                Debug.LogError(pair.Field + " query doesn't have a corresponding ParseObject.");
                continue;
            }
            else
            {
                switch (pair.EvalType)
                {
                    case QueryPair.QueryType.Equals:
                        query = query.WhereEqualTo(pair.Field, queryVal);
                        break;
                    case QueryPair.QueryType.NotEqual:
                        query = query.WhereNotEqualTo(pair.Field, queryVal);
                        break;
                    case QueryPair.QueryType.Greater:
                        query = query.WhereGreaterThan(pair.Field, queryVal);
                        break;
                    case QueryPair.QueryType.GreaterOrEqual:
                        query = query.WhereGreaterThanOrEqualTo(pair.Field, queryVal);
                        break;
                    case QueryPair.QueryType.Less:
                        query = query.WhereLessThan(pair.Field, queryVal);
                        break;
                    case QueryPair.QueryType.LessOrEqual:
                        query = query.WhereLessThanOrEqualTo(pair.Field, queryVal);
                        break;
                    case QueryPair.QueryType.Contains:
                        // Only strings can be substring-matched; any other value logs an error and
                        // adds no condition for this pair.
                        if ( pair.Value is string )
                        {
                            query = query.WhereContains(pair.Field, (string)queryVal);
                        }
                        else
                        {
                            Debug.LogError("SERVER: Unable to run 'Contains' query on non-string values!");
                        }
                        break;
                }
            }
        }
    }

    /// <summary>
    /// Builds the query for objectClass, polls FindAsync once per frame, then reports the IDs. On
    /// failure the callback still runs with an empty list, the same shape as a query with no
    /// matches, so only the log tells them apart.
    /// </summary>
    private IEnumerator DoFindObjectByField(string objectClass, QueryPair[] queries, QueryCompleteCallback callback)
    {
        var query = ParseObject.GetQuery(objectClass);
        ApplyQueryPairs(queries, ref query);

        var task = query.FindAsync();
        while (!task.IsCompleted)
        {
            yield return null;
        }

        List<string> results = new List<string>();
        if ( task.IsCanceled || task.IsFaulted )
        {
            // Only the first inner exception's message is logged; a cancelled task has no
            // exception, hence the separate wording.
            Debug.LogError(objectClass + " query failed with error " + (task.IsCanceled ? "canceled" : task.Exception.Flatten().InnerExceptions[0].Message));
            if ( callback != null )
            {
                callback(results);
            }

            yield break;
        }

        // Each returned object replaces any cached copy, so ConvertIDToObject and later lookups
        // see the data just fetched.
        foreach (ParseObject po in task.Result)
        {
            results.Add(po.ObjectId);

            // Put object is cache "just in case"
            if ( m_cachedObjects.ContainsKey(po.ObjectId) )
            {
                m_cachedObjects[po.ObjectId] = po;
            }
            else
            {
                m_cachedObjects.Add(po.ObjectId, po);
            }   
        }

        if ( callback != null )
        {
            callback(results);
        }   
    }
    #endregion


    #region Cloud Code

    /// <summary>
    /// Pass along cloudpoints for location queries
    /// </summary>
    public void RunLocationQuery(string objectType, string fieldName, CloudGeoPoint inProximityTo, double maxDistance, QueryPair[] restrictions, int resultsLimit, QueryCompleteCallback callback)
    {
        StartCoroutine(DoRunLocationQuery(objectType, fieldName, inProximityTo, maxDistance, restrictions, resultsLimit,  callback));
    }

    /// <summary>
    /// Restricts results to records whose fieldName geo point lies within maxDistance miles of
    /// proximity (e.g. 2.5 means 2.5 miles), caps the count at resultsLimit, then applies the extra
    /// restrictions. Unlike DoFindObjectByField, a failed query calls back with null, so callers
    /// must check for it.
    /// </summary>
    private IEnumerator DoRunLocationQuery(string objectType, string fieldName, CloudGeoPoint proximity, double maxDistance, QueryPair[] restrictions, int resultsLimit, QueryCompleteCallback callback)
    {
        List<string> results = new List<string>();

        var query = ParseObject.GetQuery(objectType).WhereWithinDistance(fieldName, proximity.ToParse(), ParseGeoDistance.FromMiles(maxDistance));
        query = query.Limit(resultsLimit);
        ApplyQueryPairs(restrictions, ref query);

        var task = query.FindAsync();
        while (!task.IsCompleted)
        {
            yield return null;
        }

        if (task.IsCanceled || task.IsFaulted)
        {
            if (callback != null)
            {
                callback(null);
            }

            yield break;
        }

        foreach (ParseObject po in task.Result)
        {
            results.Add(po.ObjectId);

            // Put object is cache "just in case"
            if (m_cachedObjects.ContainsKey(po.ObjectId))
            {
                m_cachedObjects[po.ObjectId] = po;
            }
            else
            {
                m_cachedObjects.Add(po.ObjectId, po);
            }
        }

        if (callback != null)
        {
            callback(results);
        }
    }

    /// <summary>
    /// The cloud function's return value is ignored; the callback only learns whether the call
    /// failed.
    /// </summary>
    public void RunCustomFunction(string function, object requestObject, NetworkCallback cb)
    {
        StartCoroutine(DoRunCustomFunction(function, requestObject, cb));
    }

    /// <summary>
    /// Sends requestObject under the key "obj". A registered SyncObject is replaced by its
    /// m_syncList ParseObject before the cached one is tried, so the instance being saved goes
    /// along. A CloudGeoPoint becomes a ParseGeoPoint, and any other value is sent as is.
    /// </summary>
    private IEnumerator DoRunCustomFunction(string function, object requestObject, NetworkCallback cb)
    {
        var parseObj = requestObject;
        if (requestObject is SyncObject)
        {
            SyncObject appObj = requestObject as SyncObject;
            if (m_syncList.ContainsKey(appObj))
            {
                parseObj = m_syncList[appObj];
            }
            else if (m_cachedObjects.ContainsKey(appObj.ServerID))
            {
                parseObj = m_cachedObjects[appObj.ServerID]; // caches don't appear to track subobject changes
            }
            else
            {
                Debug.LogWarning(function + " is being called with a null requestObject!");
            }
        }
        else if (requestObject is CloudGeoPoint)
        {
            CloudGeoPoint pnt = requestObject as CloudGeoPoint;
            parseObj = new ParseGeoPoint(pnt.Latitude, pnt.Longitude);
        }
        var req = new Dictionary<string, object> {
            {"obj", parseObj}
        };

        Task<IEnumerable> task = ParseCloud.CallFunctionAsync<IEnumerable>(function, req);
        while (!task.IsCompleted)
        {
            yield return null;
        }

        // Only IsFaulted counts as failure here, so a cancelled call reports failed as false; obj
        // is always null.
        if (cb != null)
        {
            if (task.IsFaulted)
            {
                cb(null, true);
            }
            else
            {
                cb(null,false);
            }
        }

    }

    /// <summary>
    /// Same arguments as RunCustomFunction, but the QueryCompleteCallback type selects the query
    /// overload of DoRunCustomFunction, which returns object IDs.
    /// </summary>
    public void RunCustomQuery(string functionName, object requestObject, QueryCompleteCallback cb)
    {
        StartCoroutine(DoRunCustomFunction(functionName, requestObject, cb));
    }

    /// <summary>
    /// Unlike the NetworkCallback variant, the request carries plain values. A SyncObject adds its
    /// ServerID under "object", a CloudGeoPoint adds "latitude" and "longitude", and any other
    /// requestObject adds nothing. The function's result is enumerated as ParseObjects, whose IDs
    /// are returned and whose data is cached.
    /// </summary>
    private IEnumerator DoRunCustomFunction(string functionName, object requestObject, QueryCompleteCallback callback)
    {
        var parseObj = requestObject;
        var req = new Dictionary<string, object>();
        if (requestObject is SyncObject)
        {
            SyncObject appObj = requestObject as SyncObject;
            if (m_syncList.ContainsKey(appObj))
            {
                parseObj = m_syncList[appObj];
            }
            else if (m_cachedObjects.ContainsKey(appObj.ServerID))
            {
                parseObj = m_cachedObjects[appObj.ServerID]; // caches don't appear to track subobject changes
            }
            else
            {
                Debug.LogWarning(functionName + " is being called with a null requestObject!");
            }

            req.Add("object", appObj.ServerID);
        }
        else if (requestObject is CloudGeoPoint)
        {
            CloudGeoPoint pnt = requestObject as CloudGeoPoint;
            parseObj = new ParseGeoPoint(pnt.Latitude, pnt.Longitude);
            req.Add("latitude", pnt.Latitude);
            req.Add("longitude", pnt.Longitude);
        }

        var task = ParseCloud.CallFunctionAsync<IEnumerable>(functionName, req);
        while (!task.IsCompleted)
        {
            yield return null;
        }

        List<string> results = new List<string>();
        if ( task.IsFaulted || task.IsCanceled )
        {
            // A cancelled task has a null Exception, so the empty AggregateException lets
            // cancellation fall through to an empty result list. An invalid session token starts a
            // logout, not awaited, before the error is logged.
            foreach (var e in (task.Exception ?? new AggregateException()).InnerExceptions)
            {
                if ((e as ParseException).Code == ParseException.ErrorCode.InvalidSessionToken)
                {
                    ParseUser.LogOutAsync();
                }

                Debug.LogError((e as ParseException).Code.ToString() + " running custom function " + functionName);
            }
            if ( callback != null )
            {
                callback(results);
            }

            yield break;
        }

        // cache for later
        foreach (ParseObject po in task.Result)
        {
            results.Add (po.ObjectId);

            if (m_cachedObjects.ContainsKey(po.ObjectId))
            {
                m_cachedObjects[po.ObjectId] = po;
            }
            else
            {
                m_cachedObjects.Add(po.ObjectId, po);
            }
        } 

        if ( callback != null )
        {
            callback(results);
        }
    }

    #endregion

    #region Syncing
    /// <summary>
    /// Pulls the server's current fields into appObject, overwriting local values. Syncing stays
    /// true while the fetch is in flight, so Update does not push the object meanwhile.
    /// </summary>
    public void RefreshFromServer(SyncObject appObject, NetworkCallback cb)
    {
        StartCoroutine(DoRefreshFromServer(appObject, cb));
    }

    /// <summary>
    /// Unlinks appObject and deletes its backend record: it leaves both dictionaries and is reset
    /// to unregistered, with an empty ServerID and Dirty false, so Update no longer pushes it. An
    /// object known to neither dictionary is left untouched and no server call is made.
    /// </summary>
    public void DeleteObject(SyncObject appObject)
    {
        ParseObject parse = null;
        if ( m_syncList.ContainsKey(appObject) )
        {
            parse = m_syncList[appObject];
        }
        else if ( m_cachedObjects.ContainsKey(appObject.ServerID) )
        {
            parse = m_cachedObjects[appObject.ServerID];
        }
        else
        {
            return;
        }

        if ( parse != null ) 
        {
            parse.DeleteAsync(); // Don't wait for complete, it's the last time we're going to see this thing
        }

        // Remove from the caches
        m_cachedObjects.Remove(appObject.ServerID);
        m_syncList.Remove(appObject);
        appObject.ServerID = string.Empty;
        appObject.Registered = false;
        appObject.Dirty = false;
    }

    /// <summary>
    /// Prefers the cached ParseObject over the m_syncList one, and otherwise builds a pointer from
    /// ServerClassName and ServerID, so an object this Server has never seen can still be fetched.
    /// SyncFromServerToApp then reads the fetched fields from pObj.
    /// </summary>
    private IEnumerator DoRefreshFromServer(SyncObject appObject, NetworkCallback cb)
    {
        appObject.Syncing = true;

        // Get the object from our list
        ParseObject pObj = null;
        if (m_cachedObjects.ContainsKey(appObject.ServerID))
        {
            pObj = m_cachedObjects[appObject.ServerID];
        }
        else if (m_syncList.ContainsKey(appObject))
        {
            pObj = m_syncList[appObject];
        }

        if (pObj == null)
        {
             pObj = ParseObject.CreateWithoutData(appObject.ServerClassName, appObject.ServerID); // Dummy object for rest of code
        }

        var task = pObj.FetchAsync();
        while (!task.IsCompleted)
        {
            yield return null;
        }

        if (task.IsFaulted || task.IsCanceled)
        {
            Debug.LogError(appObject.ServerClassName + " Syncing to server failed on ID '" + pObj.ObjectId + "' " + (task.IsCanceled ? "canceled" : task.Exception.Flatten().InnerExceptions[0].Message));
            // Syncing is cleared on failure too; otherwise Update would skip this object forever.
            appObject.Syncing = false;
            if (cb != null)
            {
                cb(appObject, true);
            }

            yield break;
        }

        SyncFromServerToApp(appObject, pObj, cb);
        appObject.Syncing = false;
    }

    /// <summary>
    /// Copies every server field into appObject through Set, turning Parse types into the app's
    /// wrappers. Files become CloudFileReference, which is null when the file has no URL, pointers
    /// become CloudObjectReference, and geo points become CloudGeoPoint. Local keys the server
    /// lacks are left as they are. It ends by signalling registration complete with failure false
    /// and then invoking cb, both synchronously.
    /// </summary>
    private void SyncFromServerToApp(SyncObject appObject, ParseObject serverObject, NetworkCallback cb)
    {
        foreach (string key in serverObject.Keys )
        {
            object val = serverObject[key];

            // Do some computation to get data in the right state
            if ( val is ParseFile )
            {
                ParseFile file = val as ParseFile;
                CloudFileReference fileRef = null;
                if( file.Url != null )
                {
                    fileRef = new CloudFileReference(file.Url.AbsoluteUri);                    
                }

                appObject.Set(key, fileRef);
            }
            else if (val is ParseObject) // Wrap any references in our object
            {
                ParseObject serverSubObj = val as ParseObject;
                // Only sub-objects whose fields came with the response are cached, so a bare
                // pointer never replaces a fuller cached copy.
                if (serverSubObj.IsDataAvailable)
                {
                    if (m_cachedObjects.ContainsKey(serverSubObj.ObjectId))
                    {
                        m_cachedObjects[serverSubObj.ObjectId] = serverSubObj;
                    }
                    else
                    {
                        m_cachedObjects.Add(serverSubObj.ObjectId, serverSubObj);
                    }
                }

                // Find the corresponding object
                CloudObjectReference objRef = appObject.Get (key) as CloudObjectReference;
                if (objRef == null) // If none, create a new one
                {
                    objRef = new CloudObjectReference(serverSubObj.ObjectId, serverSubObj);
                    appObject.Set(key, objRef);
                }
                else // Update the existing one
                {
                    objRef.ServerID = serverSubObj.ObjectId;
                    objRef.ServerObject = serverSubObj;
                }

                if ( objRef.AppObject != null )
                {
                    objRef.AppObject.Register(); // Register the appobject, ensure it's linked to the serverside if there is one
                }
            }
            else if ( val is ParseGeoPoint)
            {
                appObject.Set(key, CloudGeoPoint.FromParseGeoPoint((ParseGeoPoint)val));
            }
            else
            {
                if ( val is long ) // for some reason, Parse doesn't serialize int's correctly. bizarre..
                {
                    // The long is narrowed to int only when the key is new or already holds an
                    // int, so fields the app keeps as long stay long. For example, a server value
                    // 42L for an int field becomes 42, while a value beyond int range makes
                    // Convert.ToInt32 throw.
                    if ( !appObject.SyncData.ContainsKey(key) || appObject.SyncData[key] is int )
                    {
                        val = Convert.ToInt32(val);
                    }
                }

                if ( val is double ) // for some reason, Parse doesn't serialize float's correctly
                {
                    // Every double becomes a float, whatever type the key held before.
                    val = Convert.ToSingle(val);
                }

                appObject.Set(key, val);                         
            }
        }
        appObject.NotifyRegistrationComplete(appObject,false);
        if (cb != null)
        {
            cb(appObject, false);
        }

    }

    /// <summary>
    /// Pushes every SyncData entry into serverObject and saves it, keeping Syncing true until the
    /// save finishes. References to other app objects are resolved first, which may mean saving an
    /// empty placeholder record or fetching the referenced one, each awaited frame by frame. After
    /// the save appObject takes serverObject's ObjectId. Registration completion is signalled only
    /// for objects that had an empty ServerID before, and cb receives the save's faulted flag.
    /// </summary>
    private IEnumerator SyncFromAppToServer(SyncObject appObject, ParseObject serverObject, NetworkCallback cb )
    {
        appObject.Syncing = true;

        // Each syncvar should be tracked
        foreach (string key in appObject.SyncData.Keys)
        {
            object val = appObject.SyncData[key];
            if ( val is CloudObjectReference )
            {
                CloudObjectReference objRef = val as CloudObjectReference;

                if ( objRef.AppObject != null )
                {
                    // A referenced object with no server record gets an empty one saved first, so
                    // this object can point at a real ID. The referenced object is then marked
                    // Dirty so its fields are pushed in a later sync.
                    if ( objRef.ServerObject == null && string.IsNullOrEmpty(objRef.ServerID) )
                    {
                        // Start by registering the reference object so if there is a cylic dependency it has the right value
                        ParseObject newObj = new ParseObject(objRef.AppObject.ServerClassName); // Object has no data
                        var newObjTask = newObj.SaveAsync();
                        
                        while (!newObjTask.IsCompleted)
                        {
                            yield return null;
                        }

                        Debug.Log("SERVER: Created " + objRef.AppObject.ServerClassName + " object with ID " + newObj.ObjectId);

                        objRef.ServerObject = newObj;
                        objRef.AppObject.ServerID = newObj.ObjectId;
                        objRef.AppObject.Dirty = true;
                    }
                    else if (objRef.ServerObject == null && objRef.ServerID != string.Empty)
                    {
                        // Get the existing object if we have one
                        if (m_cachedObjects.ContainsKey(objRef.ServerID))
                        {
                            objRef.ServerObject = m_cachedObjects[objRef.ServerID];
                        }
                        else if (m_syncList.ContainsKey(objRef.AppObject))
                        {
                            objRef.ServerObject = m_syncList[objRef.AppObject];
                        }
                        else
                        {
                            // Get the object if we can
                            var task = ParseObject.GetQuery(objRef.AppObject.ServerClassName).GetAsync(objRef.AppObject.ServerID);
                            while (!task.IsCompleted)
                            {
                                yield return null;
                            }

                            if ( !task.IsFaulted && !task.IsCanceled)
                            {
                                objRef.ServerObject = task.Result;
                            }
                            else
                            {
                                Debug.LogError("Server error trying to sync object of type " + objRef.AppObject.ServerClassName + ". With id " + objRef.ServerID);
                                objRef.ServerObject = ParseObject.CreateWithoutData(objRef.AppObject.ServerClassName, objRef.ServerID); // keep the link as it is
                                var data = new Dictionary<string,string>();
                                data.Add(appObject.ServerClassName, objRef.ServerID);
                                ParseAnalytics.TrackEventAsync("Error retrieving object", data);
                            }
                        }
                    }
                }


                // While FastSync is set, which only lasts until the first save, object references
                // and files are not written, so that save carries just plain values and geo
                // points; references are still resolved above.
                if (!appObject.FastSync)
                {
                    // Write back the correct reference
                    if (serverObject.ContainsKey(key))
                    {
                        serverObject[key] = objRef.ServerObject; // might be null, but we're waiting for the async call
                    }
                    else
                    {
                        serverObject.Add(key, objRef.ServerObject);
                    }
                }
            }
            else if ( val is CloudFileReference ) // It's a file, upload if there's no URL
            {
                if (!appObject.FastSync)
                {
                    CloudFileReference fileRef = val as CloudFileReference;
                    // A file is uploaded once, when it has neither a ParseFile nor a URL, and its
                    // Status is marked Syncronized as soon as the upload starts.
                    if ( fileRef.ServerFile == null && fileRef.URL == string.Empty )
                    {
                        ParseFile file = new ParseFile(fileRef.Filename, fileRef.Bytes);
                        file.SaveAsync(); // Don't block for file
                        fileRef.ServerFile = file;
                        fileRef.Status = CloudFileReference.FileStatus.Syncronized;
                        serverObject[key] = file;
                    }
                }
            }
            else if (val is CloudGeoPoint )
            {
                CloudGeoPoint pos = val as CloudGeoPoint;
                ParseGeoPoint geo = pos.ToParse();

                if (serverObject.ContainsKey(key))
                {
                    serverObject[key] = geo;
                }
                else
                {
                    serverObject.Add(key, geo);
                }
            }
            else
            {
                // Write back the value
                if ( serverObject.ContainsKey(key) )
                {
                    serverObject[key] = val;
                }
                else
                {
                    serverObject.Add(key, val);
                }    
            }
        }
        // Captured before ServerID is overwritten. For a new object serverObject has no ObjectId
        // yet, so ServerID stays unset until it is copied again after the save.
        bool isNew = appObject.ServerID == string.Empty;
        appObject.ServerID = serverObject.ObjectId;
        appObject.Dirty = false; // We don't want to re-sync ourselves from the server
        var objTask = serverObject.SaveAsync();
        while (!objTask.IsCompleted)
        {
            yield return null;
        }

        // Only a dropped connection on an existing record is retried, by marking it Dirty again; a
        // failed first save and every other error are just logged.
        if ( objTask.IsFaulted )
        {
            AggregateException ae = objTask.Exception.Flatten();
            Debug.LogError(appObject.ServerClassName + " Syncing to server failed on ID '" + serverObject.ObjectId + "' " + ae.InnerExceptions[0].Message);
            if (!isNew && ae.InnerExceptions[0] is ParseException && (ae.InnerExceptions[0] as ParseException).Code == ParseException.ErrorCode.ConnectionFailed)
            {
                appObject.Dirty = true; // not saved: the next Update tries again
            }
        }
        else
        {
            Debug.Log(appObject.ServerClassName + " object Sync'd to server: " + appObject.ServerID );
        }

        // Copied again because a new serverObject only receives its ObjectId once SaveAsync has
        // succeeded.
        appObject.ServerID = serverObject.ObjectId;
        appObject.Syncing = false;
        
        // One time flag for initial sync
        appObject.FastSync = false;

        if ( isNew )
        {
            appObject.NotifyRegistrationComplete(appObject, objTask.IsFaulted);
        }

        if (cb != null)
        {
            cb(appObject, objTask.IsFaulted);
        }
    }

    /// <summary>
    /// Links a SyncObject to the backend in one of three ways. An object already in m_syncList logs
    /// an error and nothing else happens. One with a ServerID is loaded by RegisterExistingObject,
    /// which adds it to m_syncList only after its fetch. One without gets a new ParseObject and a
    /// push, and joins m_syncList at once; the push sets Syncing before it first yields, so Update
    /// does not start a second one.
    /// </summary>
    public void RegisterObject(SyncObject syncdObject, NetworkCallback callback)
    {
        if ( m_syncList.ContainsKey(syncdObject) )
        {
            Debug.LogError("Trying to add object twice! " + syncdObject.ServerClassName);
        }
        else if ( !string.IsNullOrEmpty(syncdObject.ServerID) )
        {
            // we pass it along the chain
            StartCoroutine(RegisterExistingObject(syncdObject, callback));
        }
        else
        {
            // A "User" object is expected to arrive with its ID; this only logs, and a new record
            // is still created.
            if (syncdObject.ServerClassName == "User")
            {
                Debug.LogError("User is trying to get registered without the user ID!!");
            }

            ParseObject parseObject = new ParseObject(syncdObject.ServerClassName);
            StartCoroutine(SyncFromAppToServer(syncdObject, parseObject, callback));
            m_syncList.Add(syncdObject, parseObject);
        }
    }

    /// <summary>
    /// Loads the record for an object that already has a ServerID, from the cache or the server,
    /// then chooses a direction: a Dirty object pushes its local values, a clean one takes the
    /// server's. Users are read through ParseUser.Query, and other classes by fetching a pointer.
    /// Each failure calls cb and NotifyRegistrationComplete with failed true and leaves the object
    /// out of m_syncList.
    /// </summary>
    private IEnumerator RegisterExistingObject(SyncObject syncdObject, NetworkCallback cb)
    {
        // Register the reference object, this could potentially be expensive
        // Get the object from our list
        ParseObject pObj = null;
        if (m_cachedObjects.ContainsKey(syncdObject.ServerID))
        {
            pObj = m_cachedObjects[syncdObject.ServerID];   
        }

        if ( pObj == null)
        {
            string className = syncdObject.ServerClassName;
            if ( className == "User")
            {
                Task<ParseUser> task = ParseUser.Query.GetAsync(syncdObject.ServerID);
                while (!task.IsCompleted)
                {
                    yield return null;
                }

                Debug.Log("User retrieved");

                if (task.IsFaulted || task.IsCanceled)
                {
                    // An invalid session token forces a logout and a fresh login through CloudUser
                    // before the error is logged; for a cancelled task the empty
                    // AggregateException stands in for the null Exception.
                    foreach (var e in (task.Exception ?? new AggregateException()).InnerExceptions)
                    {
                        if ((e as ParseException).Code == ParseException.ErrorCode.InvalidSessionToken)
                        {
                            CloudUser.InstanceSDK.Logout();
                            CloudUser.InstanceSDK.ForceLogin();
                        }
                        Debug.LogError((e as ParseException).Code.ToString() + " error trying to retreive user " + syncdObject.ServerID);
                    }
                    if (cb != null)
                    {
                        cb(syncdObject, true);
                    }

                    syncdObject.NotifyRegistrationComplete(syncdObject, true);

                    yield break;
                }

                pObj = task.Result;
                if ( pObj != null && !m_cachedObjects.ContainsKey(pObj.ObjectId) )
                {
                    m_cachedObjects.Add(pObj.ObjectId, pObj);
                }
            }
            else // Normal ParseObject
            {
                pObj = ParseObject.CreateWithoutData(className, syncdObject.ServerID);

                var task = pObj.FetchAsync();
                while (!task.IsCompleted)
                {
                    yield return null;
                }

                Debug.Log("Object retrieved");

                if (task.IsFaulted || task.IsCanceled)
                {
                    foreach (var e in (task.Exception ?? new AggregateException()).InnerExceptions)
                    {
                        // ObjectNotFound is not logged, but it still counts as a failed
                        // registration.
                        if ((e as ParseException).Code != ParseException.ErrorCode.ObjectNotFound)
                        {
                            Debug.LogError((e as ParseException).Code.ToString() + " error trying to retrieve " + className + " " + syncdObject.ServerID);
                        }
                    }
                    if (cb != null)
                    {
                        cb(syncdObject, true);
                    }

                    syncdObject.NotifyRegistrationComplete(syncdObject, true);

                    yield break;
                }

                pObj = task.Result;
                if ( pObj != null && !m_cachedObjects.ContainsKey(pObj.ObjectId) )
                {
                    m_cachedObjects.Add(pObj.ObjectId, pObj);
                }
            }
        }

        if (pObj == null)
        {
            if (cb != null)
            {
                cb(syncdObject, true);
            }

            syncdObject.NotifyRegistrationComplete(syncdObject, true);
            yield break;
        }


        if (syncdObject.Dirty)
        {
            if (syncdObject is PublicUserData)
            {
                Debug.Log("NOT retrieving server data for " + syncdObject.ServerID);
            }
            StartCoroutine(SyncFromAppToServer(syncdObject, pObj, cb)); // Sync in updates
        }
        else
        {
            if (syncdObject is PublicUserData)
            {
                Debug.Log("SERVER: retrieving server data for " + syncdObject.ServerID);
            }
            // In the pull branch Syncing is reset here because SyncFromServerToApp never touches
            // it; the push coroutine clears its own flag when its save finishes.
            SyncFromServerToApp(syncdObject, pObj, cb);
            syncdObject.Syncing = false;
        }

        // Reaching this point already registered means another registration of the same object
        // finished while this one waited on the network; the indexer below overwrites that entry
        // rather than throwing.
        if ( m_syncList.ContainsKey(syncdObject) )
        {
            Debug.LogError(syncdObject.GetType().ToString() + " has a circular reference!!");
        }
        // Jam it in our list
        m_syncList[syncdObject] = pObj;
        if (!m_cachedObjects.ContainsKey(pObj.ObjectId))
        {
            m_cachedObjects.Add(pObj.ObjectId, pObj);
        }
    }
    #endregion

    #region Update
    /// <summary>
    /// Each frame, every registered object that is Dirty and not mid-sync gets one push coroutine.
    /// Changes made while its save is in flight set Dirty again and are picked up once Syncing
    /// clears.
    /// </summary>
    void Update()
	{
        m_dirtyObjects.Clear();
		foreach (SyncObject appObj in m_syncList.Keys)
		{
            if (!appObj.Syncing && appObj.Dirty)
            {
                m_dirtyObjects.Add(appObj);
                appObj.Dirty = false;
            }
		}

        foreach (SyncObject obj in m_dirtyObjects)
        {
            StartCoroutine(SyncFromAppToServer(obj, m_syncList[obj], null));
        }
        m_dirtyObjects.Clear();
	}
    #endregion
}

/// <summary>
/// One where-clause for ApplyQueryPairs: Field names the column, Value the operand (a SyncObject
/// becomes its ParseObject), and EvalType the comparison. The two-argument constructor means
/// Equals, and so does default(QueryPair), since Equals is the first enum member.
/// </summary>
public struct QueryPair
{
    public string Field;
    public object Value;
    public QueryType EvalType;

    public enum QueryType
    {
        Equals,
        Greater,
        Less,
        GreaterOrEqual,
        LessOrEqual,
        /// <summary>
        /// Valid only for string values; ApplyQueryPairs logs and drops the condition otherwise.
        /// </summary>
        Contains,
        NotEqual
    }

    public QueryPair(string field, object val)
    {
        Field = field;
        Value = val;
        EvalType = QueryType.Equals;
    }

    public QueryPair(string field, object val, QueryType eval)
    {
        Field = field;
        Value = val;
        EvalType = eval;
    }
}
