using System.Collections.Generic;
using Parse;
using UnityEngine;
using System;

public class InteractionHelper : MonoBehaviour
{
		public static InteractionHelper Instance { get; private set; }

		// Private

		public delegate void InteractionCallback(Interaction result);

		private bool m_queryHasRun = false;
		private InteractionCallback m_callback;
		private int m_expectedCount;

		private Dictionary<string, Interaction> m_interactionLookup = new Dictionary<string, Interaction>();

		void Start()
		{
				User.Instance.OnUserStatusChanged += HandleOnUserStatusChanged;

				Instance = this;
		}

		private void HandleOnUserStatusChanged(object sender, EventArgs e)
		{
				if (!m_queryHasRun)
				{
						if (User.Instance.Verified)
						{
								m_queryHasRun = true;

								if ((User.Instance.Profile == null) || (User.Instance.Profile.Registered == false) || (User.Instance.Profile.Syncing))
								{
										return;
								}
						
								var pair = new QueryPair("OwnerProfile", User.Instance.Profile, QueryPair.QueryType.Equals);
								Server.Instance.FindObjectByField("Interaction", pair, QueryComplete);
						}
				}
				else
				{
						if (!User.Instance.Verified)
						{
								m_interactionLookup.Clear();
								m_queryHasRun = false;
						}
				}
		}

		private void QueryComplete(List<string> results)
		{
				m_expectedCount = results.Count;

				foreach (var i in results)
				{
						if (string.IsNullOrEmpty(i))
						{
								m_expectedCount--;
								Debug.LogError("Got empty ID!");
								continue;
						}
			
						var interact = new Interaction();
						interact.ServerID = i;
						interact.Register(InteractionLoaded);
			
				}
		}
	
		private void InteractionLoaded(SyncObject appObject, bool failed)
		{
				m_expectedCount--;

				if (!failed)
				{
						AddInteraction(appObject as Interaction);
				}
		
				if (m_expectedCount == 0)
				{
						Toolbar.Instance.Refresh(false);
				}
		}
	
		public void AddInteraction(Interaction interact)
		{
				if (m_interactionLookup.ContainsKey(interact.OtherProfile.AppObject.ServerID))
				{
						m_interactionLookup[interact.OtherProfile.AppObject.ServerID] = interact;
				}
				else
				{
						m_interactionLookup.Add(interact.OtherProfile.AppObject.ServerID, interact);
				}
		}

		public Interaction LookupInteraction(DIVRCard other)
		{
				if (m_interactionLookup.ContainsKey(other.ServerID))
				{
						return m_interactionLookup[other.ServerID];
				}

				return null;
		}

		public List<Interaction> GetFavorites()
		{
				var ret = new List<Interaction>();

				foreach (var p in m_interactionLookup.Values)
				{
						if (p.Favorite)
						{
								ret.Add(p);
						}
				}

				return ret;
		}

		public bool IsBlocked(DIVRCard other)
		{
				return IsBlocked(other.ServerID);
		}

		public bool IsBlocked(string id)
		{
				if (!m_interactionLookup.ContainsKey(id))
				{
						return false;
				}

				return m_interactionLookup[id].Blocked;
		}

		public void GetOtherInteraction(DIVRCard other, InteractionCallback callback)
		{
				if (other == null)
				{
						return;
				}

				m_callback = callback;

				var pair = new QueryPair[2];
				pair[0] = new QueryPair("OwnerProfile", other);
				pair[1] = new QueryPair("OtherProfile", User.Instance.Profile);

				Server.Instance.FindObjectByField("Interaction", pair, FoundInteraction);
		}

		private void FoundInteraction(List<string> id)
		{
				if (id.Count > 0)
				{
						var interact = new Interaction();
						interact.ServerID = id[0];
						interact.Register(OtherLoaded);
				}
				else if (m_callback != null)
				{
						m_callback(null);
				}
		}

		private void OtherLoaded(SyncObject appObject, bool failed)
		{
				if (failed)
				{
						if (m_callback != null)
						{
								m_callback(null);
						}
						return;
				}

				if (m_callback != null)
				{
						m_callback(appObject as Interaction);
				}
		
				m_callback = null;
		}
}
