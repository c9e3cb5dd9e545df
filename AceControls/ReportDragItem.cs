/*
 * A plain value struct that bundles a field's name and caption with its period kind, report
 * section and column view mode.
 */
using System;
using System.Xml.Serialization;
using Lanralin;
using Lanralin.Core;

namespace Solvelin.Ace.UI
{
	public struct ReportDragItem
	{
		public String FieldName { get; set; }

		public String FieldCaption { get; set; }

		public PeriodKind PeriodKind { get; set; }

		public ReportSection ReportSection { get; set; }

		public SaGridCollumnViewMode ColumnView { get; set; }
	}
}
