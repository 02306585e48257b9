using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;

public class CitySearchWindow : UIState {
	public SearchResult 		SearchResultPrefab;
	public Text					SearchBox;
	public RectTransform		ResultPanel;
	public Text					NoResultsText;

	public SearchResult 		LastLocationBox;

	public GameObject			LoadingIcon;

	private int					m_searchCount;
	private List<SearchResult> 	m_resultUI = new List<SearchResult>( );

	// Use this for initialization
	void Start( ) 
	{
		CitySearch.Instance.Callback = SearchResults;
		CitySearch.Instance.OnSearchStarted += HandleOnSearchStarted;
		CitySearch.Instance.OnSearchEnded += HandleOnSearchEnded;
	}

	void OnDestroy( )
	{
		CitySearch.Instance.OnSearchStarted -= HandleOnSearchStarted;
		CitySearch.Instance.OnSearchEnded -= HandleOnSearchEnded;
		if ( CitySearch.Instance.Callback == SearchResults )
			CitySearch.Instance.Callback = null;
	}

	void HandleOnSearchStarted (object sender, System.EventArgs e)
	{
		m_searchCount++;
		LoadingIcon.SetActive( true );
	}

	void HandleOnSearchEnded (object sender, System.EventArgs e)
	{
		m_searchCount--;
		if ( m_searchCount == 0 )
			LoadingIcon.SetActive( false );
	}

	public void TextChanged( )
	{
		CitySearch.Instance.SearchForCity( SearchBox.text );
	}

	void SearchResults( List<GPSData> results )
	{
		foreach ( var res in m_resultUI ) {
			Destroy( res.gameObject );
		}
		m_resultUI.Clear( );

		foreach ( var result in results ) {
			var resultUI = Instantiate( SearchResultPrefab );
			resultUI.transform.SetParent( ResultPanel.transform );
			resultUI.transform.localScale = Vector3.one;
			resultUI.transform.localPosition = Vector3.zero;
			resultUI.Data = result;
			resultUI.OnResultPicked += HandleOnResultPicked;
			m_resultUI.Add( resultUI );
		}

		NoResultsText.gameObject.SetActive( m_resultUI.Count == 0 );
	}

	void HandleOnResultPicked (object sender, System.EventArgs e)
	{
		var data = sender as GPSData;
		if ( data != null )
			User.Instance.Profile.LastSearch = data.ID;
		( Toolbar.Instance.DefaultInstance as SearchGrid ).SearchInArea( data );
		Manager.Pop( );
	}
}
