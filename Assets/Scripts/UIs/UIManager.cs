using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// Keeps a stack of UI states: the top one is shown, the ones below are supressed.
/// </summary>
public class UIManager : MonoBehaviour
{
    public UIState DefaultState;
    public UILoadingScreen LoadingScreen;

    private List<UIState> m_stack = new List<UIState>();

    public UIState DefaultInstance { get; private set; }

    public UIState CurrentState
    {
        get { return m_stack.Count > 0 ? m_stack[m_stack.Count - 1] : null; }
    }

    protected virtual void Start()
    {
        if (DefaultState != null)
        {
            // Push instantiates by default, so DefaultInstance is a copy of DefaultState, not the
            // asset itself.
            DefaultInstance = Push(DefaultState);
        }
    }

    void Update()
    {
        if (LoadingScreen != null)
        {
            // Only the top state's IsLoading counts, and SetActive is called only when the
            // visibility actually changes.
            bool loading = CurrentState != null && CurrentState.IsLoading;
            if (LoadingScreen.gameObject.activeSelf != loading)
            {
                LoadingScreen.gameObject.SetActive(loading);
            }
        }
    }

    public bool IsOnStack(UIState state)
    {
        return m_stack.Contains(state);
    }

    public UIState Push(UIState newState)
    {
        return Push(newState, true);
    }

    public virtual UIState Push(UIState newState, bool instantiate)
    {
        UIState state = instantiate ? Instantiate(newState) : newState;
        UIState previous = CurrentState;
        state.Manager = this;
        m_stack.Add(state);
        // Pushing the same instance that is already on top leaves it unsupressed.
        if (previous != null && previous != state)
        {
            previous.Supressed = true;
        }
        state.Supressed = false;
        return state;
    }

    public virtual UIState Pop()
    {
        // The bottom state is never popped; with zero or one state on the stack this returns null.
        if (m_stack.Count <= 1)
        {
            return null;
        }

        UIState top = CurrentState;
        m_stack.RemoveAt(m_stack.Count - 1);
        if (top && top != CurrentState)
        {
            top.Supressed = true;
        }
        CurrentState.Supressed = false;
        return top;
    }

    public virtual void PopToDefault()
    {
        while (m_stack.Count > 1)
        {
            Pop();
        }
    }
}
