/*
 * Tracks which message sources a messages control shows, and reports changes to them through the
 * SourcesToShowChanged event. Assigning SourcesToShow compares the new collection with the old
 * one, moves the CollectionChanged subscription to the new instance, and raises the event with the
 * added and removed sources. Later edits inside the assigned collection go out through the same
 * event. LoadFromElement builds a new collection from XML and assigns it through the property, so
 * listeners receive the difference.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Xml;
using Lanralin;
using Solvelin.Ace;
using Solvelin.Ace.UI;

namespace Solvelin.Ace.UI
{
  #region AceMessagesControlProperties
  [SaveAsElementAttribute()]
  public class AceMessagesControlProperties : MziObject
  {
    #region Fields
    /// <summary>
    /// After construction this is never null, because every constructor assigns a non-null
    /// collection and the setter ignores null.
    /// </summary>
    private AceMessagesSourcesCollection m_SourcesToShow;
    #endregion

    #region Constructors
    /// <summary>
    /// Starts with an empty collection, so the setter reports no added or removed sources.
    /// </summary>
    public AceMessagesControlProperties() : this(new AceMessagesSourcesCollection())
    {
    }

		public AceMessagesControlProperties(AceMessagesSourcesCollection sourcesToShow)
		{
			if (sourcesToShow == null)
				throw new AceException("AceMessagesControlProperties constructor: sourcesToShow is null");
			this.SourcesToShow = sourcesToShow;
		}

		/// <summary>
		/// Puts the single source into a new collection, which the setter reports as the one added
		/// source.
		/// </summary>
		public AceMessagesControlProperties(AceMessageSource aceMessagesSource)
    {
      if (aceMessagesSource == null)
				throw new AceException("AceMessagesControlProperties constructor: aceMessagesSource is null");
			AceMessagesSourcesCollection aceMessagesSourcesCollection = new AceMessagesSourcesCollection();
      aceMessagesSourcesCollection.Add(aceMessagesSource);
      this.SourcesToShow = aceMessagesSourcesCollection;
    }
    #endregion

    #region SourcesToShow
    #region Private
    private void OnSourcesToShowChanged(List<AceMessageSource> addedSources, List<AceMessageSource> removedSources)
    {
      OnSourcesToShowChanged(new SourcesCollectionChangedEventArgs(addedSources, removedSources));
    }
    private void OnSourcesToShowChanged(SourcesCollectionChangedEventArgs e)
    {
      if (SourcesToShowChanged != null)
        SourcesToShowChanged(this, e);
    }
    private void HandleSourcesToShowCollectionChanged(object sender, SourcesCollectionChangedEventArgs e)
    {
      OnSourcesToShowChanged(e);
    }
    #endregion
    #region Public
    public event SourcesCollectionChangedEventHandler SourcesToShowChanged;

    [SaveableAttribute()]
    [GlobalizedDisplayNameAttribute("מראה הודעות ממקורות")]
    [GlobalizedCategoryAttribute("Properties")]
    public AceMessagesSourcesCollection SourcesToShow
    {
      get { return this.m_SourcesToShow; }
      set
      {
        // A null value is ignored and does not clear the sources. A value that Equals the current
        // collection skips both the resubscription and the event.
        if (value == null || (this.m_SourcesToShow != null && this.m_SourcesToShow.Equals(value))) return;
        List<AceMessageSource> AddedSources;
        List<AceMessageSource> RemovedSources = new List<AceMessageSource>();
        // With no previous collection, or an empty one, every new source counts as added and none
        // as removed. Example: old {A, B} and new {B, C} give added {C} and removed {A}.
        if (this.m_SourcesToShow != null && this.m_SourcesToShow.Count > 0)
        {
          AddedSources = new List<AceMessageSource>();
          foreach (AceMessageSource source in value)
            if (!this.m_SourcesToShow.Contains(source))
              AddedSources.Add(source);
          foreach (AceMessageSource source in this.m_SourcesToShow)
            if (!value.Contains(source))
              RemovedSources.Add(source);
        }
        else
          AddedSources = new List<AceMessageSource>(value);
        // Unsubscribing here stops edits to the old collection from raising this object's event
        // after it is replaced.
        if (this.m_SourcesToShow != null)
          this.m_SourcesToShow.CollectionChanged -= new SourcesCollectionChangedEventHandler(HandleSourcesToShowCollectionChanged);
        this.m_SourcesToShow = value;
        this.m_SourcesToShow.CollectionChanged += new SourcesCollectionChangedEventHandler(HandleSourcesToShowCollectionChanged);
        // This is raised even when both lists are empty, for example when the new collection holds
        // the same sources but is not Equal to the old one.
        OnSourcesToShowChanged(AddedSources, RemovedSources);
      }
    }
    #endregion
    #endregion

    #region Save & Load
    public override void LoadFromElement(XmlElement xmlElement)
    {
      // The collection is looked up as a child element named by its type's full name under
      // SourcesToShow. If that element is missing, the current sources stay as they are.
      XmlNode SourcesToShow_XmlNode = xmlElement.SelectSingleNode("./SourcesToShow/" + typeof(AceMessagesSourcesCollection).FullName);
      if (SourcesToShow_XmlNode != null)
      {
        AceMessagesSourcesCollection SourcesToShow_AceMessagesSourcesCollection
          = new AceMessagesSourcesCollection();
        SourcesToShow_AceMessagesSourcesCollection.LoadFromElement(SourcesToShow_XmlNode as XmlElement);
        this.SourcesToShow = SourcesToShow_AceMessagesSourcesCollection;
      }
    }
    #endregion
  }
  #endregion
}
