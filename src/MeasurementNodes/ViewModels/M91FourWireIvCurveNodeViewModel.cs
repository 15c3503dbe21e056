/*
 * Backs the editor for the M91 four-wire I-V curve step. It converts blanking time between
 * milliseconds on the model and seconds in the view, offers loop spacing choices, and derives
 * which step-size fields and range choices are shown. SetModel binds Node, attaches the results
 * tab manager to this view's workspace region, subscribes to the node's errors and property
 * changes, validates, and loads the results tabs. UnMapNodeEvents removes those three
 * subscriptions. Node_PropertyChanged relays source-mode and auto-range changes to the dependent
 * flags.
 */
using PrisaDex.MCSPlatform.Interfaces;
using PrisaDex.MCSPlatform.Models;
using PrisaDex.MCSPlatform.Sequence.ViewModels;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Enums;
using PrisaDex.MLInfrastructure.PrismExtensions;
using MCSPlatformCommon.Interfaces;
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace PrisaDex.MeasurementNodes.ViewModels
{
    public class M91FourWireIvCurveNodeViewModel : ProfileNodeViewModelBase<M91FourWireIvCurveNode>, ICreateRegionManagerScope
    {
        public const string M91HelpTarget = "M91FastHallDriverModule";
        private const string M91HelpContext = "M91FourWireIVCurveStep.html";
     
        public M91FourWireIvCurveNodeViewModel(IUserPreferences userPreferences, IHelpService helpService)
            : base(helpService, null)
        {
            this.UserPreferences = userPreferences;
            this.IsEnabled = true;
            // Lists the LoopSpacing members as key-value pairs for the spacing combo box.
            this.AvailableLoopSpacings = typeof(LoopSpacing).ToKeyValueList(LoopSpacing.Logarithmic);
        }

        public IUserPreferences UserPreferences { get; }
        public List<KeyValuePair<string, Enum>> AvailableLoopSpacings { get; }

        /// <summary>
        /// The setter writes the model with no equality check and always raises the
        /// spacing-dependent flags. Node_PropertyChanged does not watch Spacing, so these flags are
        /// raised only here.
        /// </summary>
        public LoopSpacing SelectedLoopSpacing
        {
            get { return this.Model.Spacing; }
            set
            {
                this.Model.Spacing = value;
                this.RaisePropertyChanged(nameof(this.SelectedLoopSpacing));
                this.RaisePropertyChanged(nameof(this.IsLinearLoopSpacing));
                this.RaisePropertyChanged(nameof(this.ShowVoltageStepSize));
                this.RaisePropertyChanged(nameof(this.ShowCurrentStepSize));
            }
        }

        public bool IsLinearLoopSpacing => this.Model.Spacing == LoopSpacing.Linear;

        /// <summary>
        /// Step-size fields show only with linear spacing and the matching source. Linear with
        /// UseSourceVoltage shows the voltage step, while Logarithmic hides both.
        /// </summary>
        public bool ShowVoltageStepSize => this.IsLinearLoopSpacing && this.Node.UseSourceVoltage;

        public bool ShowCurrentStepSize => this.IsLinearLoopSpacing && this.Node.UseSourceCurrent;

        /// <summary>
        /// The model stores milliseconds: 250 ms reads as 0.25 s, and setting 0.25 s writes 250
        /// back.
        /// </summary>
        public double BlankingTimeInSeconds
        {
            get { return this.Model.BlankingTimeInMilliseconds / 1000.0; }
            set
            {
                this.Model.BlankingTimeInMilliseconds = value * 1000;
                this.RaisePropertyChanged(nameof(this.BlankingTimeInSeconds));
            }
        }

        public bool ResultsVisible => this.Node.ResultsTabCollection.Count > 0;

        public M91FourWireIvCurveNode Node { get; private set; }

        public bool CreateRegionManagerScope => true;

        public Type DeviceFilterType => typeof(M91FastHallDriver);

        /// <summary>
        /// Range choices are editable only while excitation auto-range is off; this flag is
        /// re-raised from Node_PropertyChanged.
        /// </summary>
        public bool RangeChoicesEnabled => !Node.ExcitationAutoRange;

        public override string HelpTarget => M91HelpTarget;

        public override string HelpContext => M91HelpContext;

        /// <summary>
        /// The cast throws InvalidCastException if the node is not an M91FourWireIvCurveNode. Node
        /// is assigned right after the base call because the later steps and the derived properties
        /// read it.
        /// </summary>
        public override void SetModel(Node node)
        {
            base.SetModel(node);

            this.Node = (M91FourWireIvCurveNode)node;
            this.Node.ResultsTabManager.ResultRegion = this.RegionManager.Regions[RegionNames.NodeWorkspaceRegion];
            this.Node.ResultsTabManager.RegionManager = this.RegionManager;
            // Subscriptions here must be mirrored by the removals in UnMapNodeEvents.
            this.Model.ErrorsChanged += Node_ErrorsChanged;
            this.Model.AddWeakPropertyChangedHandler(Node_PropertyChanged);
            
            this.Node.ValidateModel();
            this.LoadResultsTabs();
        }

        protected override void UnMapNodeEvents()
        {
            base.UnMapNodeEvents();
            this.Model.ErrorsChanged -= Node_ErrorsChanged;
            this.Model.RemoveWeakPropertyChangedHandler(Node_PropertyChanged);
            this.Model.ResultsTabCollection.CollectionChanged -= ResultsTabCollection_CollectionChanged;
        }

        protected override void SetNavigationReturnValue(NavigationReturnParameter navigationReturn)
        {
            navigationReturn.ReturnValue = this;
        }

        /// <summary>
        /// Tabs are built before the collection handler is attached; the handler then keeps
        /// ResultsVisible in step with later changes.
        /// </summary>
        private void LoadResultsTabs()
        {
            this.Node.ResultsTabManager.LoadAndDisplay(this.Node.ResultsTabCollection, this.Node.MeasurementResultsCollection, this.Node.ResultsTabIndex);
            this.Node.ResultsTabCollection.CollectionChanged += ResultsTabCollection_CollectionChanged;
        }

        /// <summary>
        /// Replace and Move leave the count unchanged and are ignored.
        /// </summary>
        private void ResultsTabCollection_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Add, Remove and Reset refresh ResultsVisible.
            if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add || e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Remove || e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Reset)
            {
                this.RaisePropertyChanged(nameof(this.ResultsVisible));
            }
        }

        private void Node_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(M91FourWireIvCurveNode.ExcitationAutoRange))
            {
                this.RaisePropertyChanged(nameof(this.RangeChoicesEnabled));
            }

            // Either source flag can change which step-size field applies, so both visibility
            // flags are re-raised.
            if (e.PropertyName == nameof(M91FourWireIvCurveNode.UseSourceCurrent) || e.PropertyName == nameof(M91FourWireIvCurveNode.UseSourceVoltage))
            {
                this.RaisePropertyChanged(nameof(this.ShowVoltageStepSize));
                this.RaisePropertyChanged(nameof(this.ShowCurrentStepSize));
            }
        }

        private void Node_ErrorsChanged(object sender, DataErrorsChangedEventArgs e)
        {
        }
    }
}
