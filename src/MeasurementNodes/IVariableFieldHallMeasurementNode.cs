/*
 * Extends the Hall node contract with field loop settings: start and end fields, loop type and
 * spacing, point counts, ramp rate, waits and intervals, round trip, and how resistivity and
 * contact check behave during the loop.
 */
using PrisaDex.MLInfrastructure;


namespace PrisaDex.MeasurementNodes
{
    /// <summary>
    /// Unlike the base interface, every member added here has a setter.
    /// </summary>
    public interface IVariableFieldHallMeasurementNode: IHallMeasurementNode
    {
        #region Field Sweep Node Test Properties

        Field FieldLoopStartField { get; set; }

        Field FieldLoopEndField { get; set; }

        FieldLoopType FieldLoopType { get; set; }

        FieldLoopSpacing FieldLoopSpacing { get; set; }

        int FieldLoopNumberOfPoints { get; set; }

        int FieldLoopPointsPerDecade { get; set; }

        Field RampRateInFieldPerMinute { get; set; }

        double? FieldLoopAdditionalWaitTimeInSeconds { get; set; }

        double? FieldLoopTimeInterval { get; set; }

        Field FieldLoopFieldInterval { get; set; }       

        bool FieldLoopRoundTrip { get; set; }

        int FieldLoopDataCollectionNumberOfPoints { get; set; }

        FieldLoopMeasurementBehavior FieldLoopResistivityMeasurementBehavior { get; set; }

        FieldLoopMeasurementBehavior FieldLoopContactCheckMeasurementBehavior { get; set; }

        bool PlotFieldVsMobility { get; set; }

        bool SaveQmsaInputData { get; set; }

        #endregion
    }
}
