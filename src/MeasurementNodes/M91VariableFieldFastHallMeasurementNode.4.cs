using System;
using System.Linq;
using PrisaDex.MCSPlatform.Sequence.Interfaces;
using PrisaDex.MCSPlatform.Sequence.ScriptGenerator;
using MCSPlatformCommon.Drivers;

namespace PrisaDex.MeasurementNodes;

public partial class M91VariableFieldFastHallMeasurementNode
    : M91HallMeasurementBase, IVariableFieldHallMeasurementNode
{
}
