/*
 * Backs the editor for a node that holds an ordered list of settle-time entries, an excitation
 * type and a set of result tabs. Nothing that reads Node works until SetModel has run. SetModel
 * links the node's results-tab manager to this view model's region manager and subscribes to both
 * the settle-time list and the tab collection. The add, remove and move commands edit
 * Node.SettleTimes directly. Their enabled state depends on SelectedSettleTimeIndex and the list
 * size, and it is refreshed whenever either one changes.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using PrisaDex.MCSPlatform.Interfaces;
using PrisaDex.MCSPlatform.Models;
using PrisaDex.MCSPlatform.Sequence.ViewModels;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.PrismExtensions;
using Prism.Commands;

namespace PrisaDex.MeasurementNodes.ViewModels
{
	public class M91VoltageVsSettleNodeViewModel : ProfileNodeViewModelBase<M91VoltageVsSettleNode>, ICreateRegionManagerScope
	{
		#region Constructors, Destructors, and Cleanup

		/// <summary>
		/// The base gets no model here. The node arrives later through SetModel.
		/// </summary>
		public M91VoltageVsSettleNodeViewModel(IHelpService helpService) : base(helpService, null)
		{
			SetupAvailableExcitationTypes();
			AddSettleTimeCommand = new DelegateCommand(AddSettleTime);
			RemoveSettleTimeCommand = new DelegateCommand(RemoveSettleTime, CanRemoveSettleTime);
			MoveSettleTimeDownCommand = new DelegateCommand(MoveSettleTimeDown, CanMoveSettleTimeDown);
			MoveSettleTimeUpCommand = new DelegateCommand(MoveSettleTimeUp, CanMoveSettleTimeUp);
			// The field starts at 0, so setting -1 is a real change and refreshes every command.
			// HasPresentlySelectedRow uses Node?., so this works before a node is set and leaves
			// remove and move disabled.
			SelectedSettleTimeIndex = -1;
		}

		#endregion

		#region Other Properties

		/// <summary>
		/// Keys are the enum names from ToString, so the entry "Current" maps to
		/// ExcitationType.Current.
		/// </summary>
		public Dictionary<string, ExcitationType> AvailableExcitationTypes { get; private set; }

		public ExcitationType ExcitationType
		{
			get { return Model.ExcitationType; }
			set
			{
				// Assigning the current value again raises no notifications.
				if (Model.ExcitationType == value)
				{
					return;
				}

				Model.ExcitationType = value;
				// Both flags are computed from the excitation type, so both are raised again after
				// the write. The setter writes through Model, while the flags read Node.
				RaisePropertyChanged(nameof(UseSourceCurrent));
				RaisePropertyChanged(nameof(UseSourceVoltage));
			}
		}

		public bool UseSourceCurrent
		{
			get { return Node.ExcitationType == ExcitationType.Current; }
		}

		public bool UseSourceVoltage
		{
			get { return Node.ExcitationType == ExcitationType.Voltage; }
		}

		/// <summary>
		/// The tab-collection handler raises this again whenever tabs are added, removed or reset.
		/// </summary>
		public bool ResultsVisible => Node.ResultsTabCollection.Count > 0;

		#endregion

		#region Related/Chained Models

		public M91VoltageVsSettleNode Node { get; private set; }

		#endregion

		#region Metadata

		public bool CreateRegionManagerScope => true;

		public Type DeviceFilterType => typeof (M91FastHallDriver);

		public const string M91HelpTarget = "M91FastHallDriverModule";
		private const string M91HelpContext = "M91VoltageVsSettleTime.html";

		public override string HelpTarget => M91HelpTarget;
		public override string HelpContext => M91HelpContext;

		#endregion

		#region Settle-Time-Value Collection for UI

		private int selectedSettleTimeIndex;

		/// <summary>
		/// Only a real change refreshes the commands. For example, selecting index 2 of 3 entries
		/// enables move-up and disables move-down.
		/// </summary>
		public int SelectedSettleTimeIndex
		{
			get { return selectedSettleTimeIndex; }
			set
			{
				if (SetProperty(ref selectedSettleTimeIndex, value))
				{
					RefreshCanExecuteSettleTimeCommands();
				}
			}
		}

		public DelegateCommand AddSettleTimeCommand { get; }
		public DelegateCommand RemoveSettleTimeCommand { get; }
		public DelegateCommand MoveSettleTimeUpCommand { get; }
		public DelegateCommand MoveSettleTimeDownCommand { get; }

		/// <summary>
		/// True when the list exists, has at least one entry and the selection is not -1. A null
		/// Node or list also gives false.
		/// </summary>
		private bool HasPresentlySelectedRow =>
			Node?.SettleTimes != null && Node.SettleTimes.Count >= 1 && SelectedSettleTimeIndex >= 0;
		
		#endregion

		#region New MCS Methods

		/// <summary>
		/// base.SetModel runs first, and Node must be set before any of the wiring below reads it.
		/// The node is validated before the stored result tabs are loaded.
		/// </summary>
		public override void SetModel(Node node)
		{
			base.SetModel(node);
			Node = (M91VoltageVsSettleNode) node;
			Node.ResultsTabManager.ResultRegion = RegionManager.Regions[RegionNames.NodeWorkspaceRegion];
			Node.ResultsTabManager.RegionManager = RegionManager;
			// Weak, so the list does not keep this view model alive. Every add, remove or move on
			// the list refreshes the commands.
			Node.SettleTimes.AddWeakCollectionChangedHandler(SettleTimes_CollectionChanged);
			Node.ValidateModel();
			LoadResultsTabs();
		}

		/// <summary>
		/// Undoes the strong tab-collection subscription made in LoadResultsTabs. The settle-time
		/// handler is weak and is not removed here.
		/// </summary>
		protected override void UnMapNodeEvents()
		{
			base.UnMapNodeEvents();
			Node.ResultsTabCollection.CollectionChanged -= ResultsTabCollection_CollectionChanged;
		}

		protected override void SetNavigationReturnValue(NavigationReturnParameter navigationReturn)
		{
			navigationReturn.ReturnValue = this;
		}

		#endregion

		#region Private and Protected Methods

		private void AddSettleTime()
		{
			// The new entry is appended and selected. With 3 entries the count becomes 4 and the
			// selection becomes 3.
			Node.SettleTimes.Add(new M91VoltageVsSettleNode.SettleTimeValue());
			SelectedSettleTimeIndex = Node.SettleTimes.Count - 1;
		}

		private void RemoveSettleTime()
		{
			// Removes the selected entry, then clears the selection to -1 so remove and move stay
			// disabled until a new row is picked.
			Node.SettleTimes.RemoveAt(SelectedSettleTimeIndex);
			SelectedSettleTimeIndex = -1;
			Node.ValidateModel();
		}

		private void MoveSettleTimeUp()
		{
			// With the selection at 2, the entry at 2 moves to index 1. The node is validated
			// again afterwards.
			Node.SettleTimes.Move(SelectedSettleTimeIndex, SelectedSettleTimeIndex - 1);
			Node.ValidateModel();
		}

		private void MoveSettleTimeDown()
		{
			Node.SettleTimes.Move(SelectedSettleTimeIndex, SelectedSettleTimeIndex + 1);
			Node.ValidateModel();
		}

		private bool CanRemoveSettleTime()
		{
			return HasPresentlySelectedRow;
		}

		private bool CanMoveSettleTimeUp()
		{
			// Needs a selected row and at least two entries. For example, index 0 of 3 returns
			// false because there is nothing above it.
			if (!HasPresentlySelectedRow || Node.SettleTimes.Count < 2)
			{
				return false;
			}

			return SelectedSettleTimeIndex > 0;
		}

		private bool CanMoveSettleTimeDown()
		{
			if (!HasPresentlySelectedRow || Node.SettleTimes.Count < 2)
			{
				return false;
			}

			// With 3 entries, index 1 gives 1 < 2, which is true, and index 2 gives false.
			return SelectedSettleTimeIndex < Node.SettleTimes.Count - 1;
		}

		private void RefreshCanExecuteSettleTimeCommands()
		{
			RaisePropertyChanged(nameof(HasPresentlySelectedRow));

			AddSettleTimeCommand.RaiseCanExecuteChanged();
			RemoveSettleTimeCommand.RaiseCanExecuteChanged();
			MoveSettleTimeDownCommand.RaiseCanExecuteChanged();
			MoveSettleTimeUpCommand.RaiseCanExecuteChanged();
		}

		private void SetupAvailableExcitationTypes()
		{
			AvailableExcitationTypes = new Dictionary<string, ExcitationType>
			{
				{ExcitationType.Current.ToString(), ExcitationType.Current},
				{ExcitationType.Voltage.ToString(), ExcitationType.Voltage}
			};
		}

		private void LoadResultsTabs()
		{
			// Rebuilds the tabs from the node's stored measurement results and restores the saved
			// tab index.
			Node.ResultsTabManager.LoadAndDisplay(Node.ResultsTabCollection, Node.MeasurementResultsCollection,
													Node.ResultsTabIndex);
			// A strong subscription, unlike the weak handler on the settle-time list, so the
			// node's tab collection holds a reference to this view model until UnMapNodeEvents.
			Node.ResultsTabCollection.CollectionChanged += ResultsTabCollection_CollectionChanged;
		}

		private void ResultsTabCollection_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			// Move and Replace leave the count unchanged, so they cannot change ResultsVisible and
			// are ignored.
			if (e.Action == NotifyCollectionChangedAction.Add || e.Action == NotifyCollectionChangedAction.Remove || e.Action == NotifyCollectionChangedAction.Reset)
			{
				RaisePropertyChanged(nameof(ResultsVisible));
			}
		}

		#endregion

		#region Event Handling Methods

		private void SettleTimes_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			// Every kind of list change, moves included, lands here and refreshes the commands.
			RefreshCanExecuteSettleTimeCommands();
		}

		#endregion
	}
}
