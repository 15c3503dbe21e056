/*
 * Backs the editor for the M91 four-wire measurement step. It presents blanking time, compliance
 * current and source current in seconds and amps, while the model stores milliseconds and
 * milliamps. It also disables range choices while auto-range is on. SetModel binds Node, attaches
 * the results tab manager to this view's workspace region, subscribes to errors and property
 * changes, validates, and loads the results tabs. UnMapNodeEvents undoes those subscriptions, and
 * Node_PropertyChanged relays only ApplyAutoRange.
 */
using PrisaDex.MCSPlatform.Interfaces;
using PrisaDex.MCSPlatform.Models;
using PrisaDex.MCSPlatform.Sequence.ViewModels;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.PrismExtensions;
using MCSPlatformCommon.Interfaces;
using System;
using System.ComponentModel;

namespace PrisaDex.MeasurementNodes.ViewModels
{
    public class M91FourWireMeasurementNodeViewModel : ProfileNodeViewModelBase<M91FourWireMeasurementNode>, ICreateRegionManagerScope
    {
        public const string M91HelpTarget = "M91FastHallDriverModule";
        private const string M91HelpContext = "topic1.html";
     
        public M91FourWireMeasurementNodeViewModel(IUserPreferences userPreferences, IHelpService helpService)
            : base(helpService, null)
        {
            this.UserPreferences = userPreferences;
            this.IsEnabled = true;
        }

        public IUserPreferences UserPreferences { get; }
        
        /// <summary>
        /// Each unit property divides the model value by 1000 on read and multiplies by 1000 on
        /// write, raising only its own name.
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

        /// <summary>
        /// Example: a 20 mA compliance reads as 0.02 A, and entering 0.5 A stores 500 mA.
        /// </summary>
        public double CurrentLimitInAmps
        {
            get { return this.Model.ComplianceCurrentInMilliamps / 1000.0; }
            set
            {
                this.Model.ComplianceCurrentInMilliamps = value * 1000;
                this.RaisePropertyChanged(nameof(this.CurrentLimitInAmps));
            }
        }

        /// <summary>
        /// Source current follows the same rule: 1 mA on the model reads as 0.001 A.
        /// </summary>
        public double SourceCurrentInAmps
        {
            get { return this.Model.CurrentInMilliamps / 1000.0; }
            set
            {
                this.Model.CurrentInMilliamps = value * 1000;
                this.RaisePropertyChanged(nameof(this.SourceCurrentInAmps));
            }
        }

        public bool ResultsVisible => this.Node.ResultsTabCollection.Count > 0;

        public M91FourWireMeasurementNode Node { get; private set; }

        public bool CreateRegionManagerScope => true;

        public Type DeviceFilterType => typeof(M91FastHallDriver);

        /// <summary>
        /// True while ApplyAutoRange is off, so the range choices are locked during auto-ranging.
        /// </summary>
        public bool RangeChoicesEnabled => !Node.ApplyAutoRange;

        public override string HelpTarget => M91HelpTarget;

        public override string HelpContext => M91HelpContext;

        /// <summary>
        /// The cast throws InvalidCastException for any other node type. Node is set before the tab
        /// manager and the results tabs are touched.
        /// </summary>
        public override void SetModel(Node node)
        {
            base.SetModel(node);

            this.Node = (M91FourWireMeasurementNode)node;
            this.Node.ResultsTabManager.ResultRegion = this.RegionManager.Regions[RegionNames.NodeWorkspaceRegion];
            this.Node.ResultsTabManager.RegionManager = this.RegionManager;
            // These subscriptions must stay paired with the removals in UnMapNodeEvents.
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
        /// Existing tabs are loaded first; the handler then tracks later additions and removals.
        /// </summary>
        private void LoadResultsTabs()
        {
            this.Node.ResultsTabManager.LoadAndDisplay(this.Node.ResultsTabCollection, this.Node.MeasurementResultsCollection, this.Node.ResultsTabIndex);
            this.Node.ResultsTabCollection.CollectionChanged += ResultsTabCollection_CollectionChanged;
        }

        /// <summary>
        /// Replace and Move are ignored because they do not change the count.
        /// </summary>
        private void ResultsTabCollection_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Add, Remove and Reset update ResultsVisible, so emptying the collection hides it.
            if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add || e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Remove || e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Reset)
            {
                this.RaisePropertyChanged(nameof(this.ResultsVisible));
            }
        }

        /// <summary>
        /// ApplyAutoRange is the only node property relayed; the unit-converted properties raise
        /// their own changes from their setters.
        /// </summary>
        private void Node_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(M91FourWireMeasurementNode.ApplyAutoRange))
            {
                this.RaisePropertyChanged(nameof(this.RangeChoicesEnabled));
            }
        }

        private void Node_ErrorsChanged(object sender, DataErrorsChangedEventArgs e)
        {
        }
    }
}
