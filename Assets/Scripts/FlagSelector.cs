using System;
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using System.Collections.Generic;

public class FlagSelector : UIState 
{
	public FlagSetter PickableFlagPrefab;
	public GridLayoutGroup FlagGrid;

	private List<int> m_flags = new List<int>();
	private Dictionary<int, FlagSetter> m_flagUI = new Dictionary<int, FlagSetter>();

	protected override void OnUnsupressed ()
	{
		base.OnUnsupressed ();
		for (int i = 0; i < Toolbar.Instance.FirstScubaFlag; ++i)
		{
			var flag = Instantiate(PickableFlagPrefab);
			flag.transform.SetParent(FlagGrid.transform);
			flag.transform.localScale = Vector3.one;
			flag.transform.localPosition = Vector3.zero;
			flag.CurrentFlag = i;
			flag.FlagSelectorParent = this;
			m_flagUI.Add(i, flag);
		}

		StartCoroutine (SelectTheFlags ());
	}

	private IEnumerator SelectTheFlags()
	{
		yield return new WaitForSeconds (.033f);

		m_flags.AddRange(User.Instance.Profile.Flags); 
		Debug.LogError ("loading flags "+m_flags.Count);
		for (int i = 0; i < Toolbar.Instance.FirstScubaFlag; ++i)
		{
			if (m_flags.Contains(i))
			{
				m_flagUI[i].Clicked();
				m_flags.Add(i);
			}
		}
	}

	public void FlagPicked(int id)
	{
		if (m_flags.Contains(id))
		{
			m_flags.Remove(id);
		}
		else
		{
			m_flags.Add(id);
		}
	}

	public void Save()
	{
		Debug.LogError ("saving flags " +m_flags.Count);
		User.Instance.Profile.Flags = m_flags.ToArray();
		User.Instance.Profile.Dirty = true;
		Manager.Pop ();
	}
}
