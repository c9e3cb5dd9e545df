/*
 * Carries an application event's type, which is fixed at construction, plus up to two untyped
 * payload objects that handlers may read or replace; the shorter constructors chain to the full
 * one with null payloads.
 */
using System;

namespace Solvelin.Ace.UI;

public class AceApplicationEventArgs : EventArgs
{
    private AceApplicationEventType m_EventType;
    private object m_EventData;
    private object m_EventData1;

    public AceApplicationEventArgs(AceApplicationEventType eventType, object eventData, object eventData1)
    {
        m_EventType = eventType;
        m_EventData = eventData;
        m_EventData1 = eventData1;
    }

    /// <summary>
    /// Leaves EventData1 null, for events that carry a single payload.
    /// </summary>
    public AceApplicationEventArgs(AceApplicationEventType eventType, object eventData) : this(eventType, eventData, null)
    {
    }

    /// <summary>
    /// Leaves both payloads null, for events whose type alone says enough.
    /// </summary>
    public AceApplicationEventArgs(AceApplicationEventType eventType) : this(eventType, null, null)
    {
    }

    public AceApplicationEventType EventType => m_EventType;

    public object EventData
    {
        get => m_EventData;
        set => m_EventData = value;
    }

    public object EventData1
    {
        get => m_EventData1;
        set => m_EventData1 = value;
    }
}
