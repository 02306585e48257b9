using System;
using MobileNativePopups;
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(Image))]
public class FlagSetter : MonoBehaviour 
{
	public Image FlagImage;
	public int DefaultFlag = 173;

	public FlagSelector FlagSelectorParent
	{
		get; set;
	}

	public bool Selected
	{
		get; set;
	}

	private int m_currentFlag = -1;

	// Use this for initialization
	void Start () 
	{
		if (m_currentFlag == -1)
		{
			CurrentFlag = DefaultFlag;
		}
	}
	
	public void SetCertificationFlag(int certLevel, bool nitrox)
	{
		if (certLevel == 0)
		{
			CurrentFlag = 173;
		}
		else
		{
			int nitroxOffset = nitrox ? 6 : 0;
			CurrentFlag = certLevel + Toolbar.Instance.FirstScubaFlag + nitroxOffset;
		}
	}

	public int CurrentFlag
	{
		get
		{
			return m_currentFlag;
		}

		set
		{
			m_currentFlag = value;
			Image img = FlagImage == null ? GetComponent<Image>() : FlagImage;
			if (m_currentFlag < 0)
			{
				img.sprite = null;
			}
			else if (m_currentFlag < Toolbar.Instance.Flags.Length)
			{
				img.sprite = Toolbar.Instance.Flags[m_currentFlag];
			}
			var text = GetComponentInChildren<Text>();
			if (text)
			{
				text.text = img.sprite.name;
			}
		}
	}

	public void Clicked()
	{
		Selected = !Selected;
		if (Selected)
		{
			GetComponent<Image>().color = GetComponent<Button>().colors.disabledColor;
		}
		else
		{
			GetComponent<Image>().color = GetComponent<Button>().colors.normalColor;
		}

		if (FlagSelectorParent != null)
		{
			FlagSelectorParent.FlagPicked(CurrentFlag);
		}
	}
}
