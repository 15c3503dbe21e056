/*
 * Backs the editor for a node that offers choices of excitation type, current measure range and
 * voltage measure range, and shows result tabs. The constructor builds the three choice
 * dictionaries once, each keyed by an enum value's GetDescription text. SetModel links the node's
 * results-tab manager to this view model's region manager and adds a weak property handler with an
 * empty body. It then validates the node and loads the tabs. The strong tab-collection
 * subscription it makes is removed again in UnMapNodeEvents.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using PrisaDex.MCSPlatform.Interfaces;
using PrisaDex.MCSPlatform.Models;
using PrisaDex.MCSPlatform.Sequence.ViewModels;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.PrismExtensions;

namespace PrisaDex.MeasurementNodes.ViewModels
{
	public class M91VoltageVsSettleTimeNodeViewModel : ProfileNodeViewModelBase<M91VoltageVsSettleTimeNode>, ICreateRegionManagerScope
	{
		#region Constructors, Destructors, and Cleanup

		/// <summary>
		/// The optional model goes to the base, but Node is only set in SetModel. The choice lists
		/// do not depend on the model.
		/// </summary>
		public M91VoltageVsSettleTimeNodeViewModel(IHelpService helpService, Node model = null) : base(helpService, model)
		{
			PopulateComboBoxCollections();
		}

		#endregion

		#region Metadata

		public bool CreateRegionManagerScope => true;
		public M91VoltageVsSettleTimeNode Node { get; private set; }

		/// <summary>
		/// Reads Node, so it is only usable after SetModel.
		/// </summary>
		public bool ResultsVisible => Node.ResultsTabCollection.Count > 0;

		public const string M91HelpTarget = "M91FastHallDriverModule";
		private const string M91HelpContext = "topic4.html";

		public override string HelpTarget => M91HelpTarget;
		public override string HelpContext => M91HelpContext;

		public Type M91InstrumentFilterType => typeof (M91FastHallDriver);

		#endregion

		#region ComboBox Collection Properties

		/// <summary>
		/// Maps each description to its enum value, for example ExcitationType.Current's
		/// description to Current.
		/// </summary>
		public Dictionary<string, ExcitationType> ExcitationTypeChoices { get; private set; }
		public Dictionary<string, M91CurrentMeasureRange> CurrentRangeChoices { get; private set; }
		public Dictionary<string, M91VoltageMeasureRange> VoltageRangeChoices { get; private set; }

		#endregion

		#region New MCS Methods

		/// <summary>
		/// base.SetModel runs first, and Node must be assigned before the region wiring reads it.
		/// The node is validated before the tabs are loaded.
		/// </summary>
		public override void SetModel(Node node)
		{
			base.SetModel(node);
			Node = (M91VoltageVsSettleTimeNode) node;
			Node.ResultsTabManager.ResultRegion = RegionManager.Regions[RegionNames.NodeWorkspaceRegion];
			Node.ResultsTabManager.RegionManager = RegionManager;
			// Weak, so the node does not keep this view model alive. The handler does nothing.
			Node.AddWeakPropertyChangedHandler(Node_PropertyChanged);
			Node.ValidateModel();
			LoadResultsTabs();
		}

		protected override void UnMapNodeEvents()
		{
			base.UnMapNodeEvents();
			// Detaches the strong handler that LoadResultsTabs added.
			Node.ResultsTabCollection.CollectionChanged -= ResultsTabCollection_CollectionChanged;
		}

		protected override void SetNavigationReturnValue(NavigationReturnParameter navigationReturn)
		{
			navigationReturn.ReturnValue = this;
		}

		#endregion

		#region Event Handling Methods

		/// <summary>
		/// Empty body: property changes on the node cause no update here.
		/// </summary>
		private void Node_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
		}

		private void ResultsTabCollection_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			// Add, Remove and Reset re-raise visibility, so removing every tab hides the results.
			if (e.Action == NotifyCollectionChangedAction.Add || e.Action == NotifyCollectionChangedAction.Remove || e.Action == NotifyCollectionChangedAction.Reset)
			{
				RaisePropertyChanged(nameof(ResultsVisible));
			}
		}
		#endregion

		#region Private and Protected Methods

		private void LoadResultsTabs()
		{
			Node.ResultsTabManager.LoadAndDisplay(Node.ResultsTabCollection, Node.MeasurementResultsCollection, Node.ResultsTabIndex);
			// A strong subscription made after the first load, so tabs restored during
			// LoadAndDisplay raise no event here; UnMapNodeEvents removes it.
			Node.ResultsTabCollection.CollectionChanged += ResultsTabCollection_CollectionChanged;
		}
		
		#endregion

		#region Helper Methods

		private void PopulateComboBoxCollections()
		{
			PopulateExcitationTypeChoices();
			PopulateCurrentRangeChoices();
			PopulateVoltageRangeChoices();
		}

		private void PopulateExcitationTypeChoices()
		{
			// The index initializer overwrites on a repeated key. If both values had the same
			// description, only the Voltage entry would remain.
			ExcitationTypeChoices = new Dictionary<string, ExcitationType>
			{
				[ExcitationType.Current.GetDescription()] = ExcitationType.Current,
				[ExcitationType.Voltage.GetDescription()] = ExcitationType.Voltage
			};
		}

		private void PopulateCurrentRangeChoices()
		{
			// Each declared enum value becomes one choice.
			var rangeValues = Enum.GetValues(typeof (M91CurrentMeasureRange)).Cast<M91CurrentMeasureRange>();
			CurrentRangeChoices = new Dictionary<string, M91CurrentMeasureRange>();

			foreach (var rangeValue in rangeValues)
			{
				// Dictionary.Add throws ArgumentException if two range values share a description.
				CurrentRangeChoices.Add(rangeValue.GetDescription(), rangeValue);
			}
		}

		private void PopulateVoltageRangeChoices()
		{
			var rangeValues = Enum.GetValues(typeof (M91VoltageMeasureRange)).Cast<M91VoltageMeasureRange>();
			VoltageRangeChoices = new Dictionary<string, M91VoltageMeasureRange>();

			foreach (var rangeValue in rangeValues)
			{
				// Same rule as for the current ranges: a repeated description makes Add throw.
				VoltageRangeChoices.Add(rangeValue.GetDescription(), rangeValue);
			}
		}

		#endregion
	}
}
