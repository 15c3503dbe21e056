' A user's script step: the M91 FastHall controller is bound as M91FastHall.
Console.WriteLine("Identity: " & M91FastHall.Identity)
Console.WriteLine("Firmware version: " & M91FastHall.FirmwareVersion)
Console.WriteLine("Status byte: " & M91FastHall.Status.ToString() & ", event status: " & M91FastHall.StandardEventStatus.ToString())
Console.WriteLine("Operation: " & M91FastHall.OperationStatus.ToString() & ", questionable: " & M91FastHall.QuestionableCondition.ToString())
''' <summary>
''' The error count is printed right after ClearErrors, so it reflects the error list as it stands
''' after that call.
''' </summary>
M91FastHall.ClearErrors()
Console.WriteLine("Errors: " & M91FastHall.GetAllErrors().Count)
Console.WriteLine("High resistance option: " & M91FastHall.HasHighResistanceOptionInstalled)

''' <summary>
''' Contact check runs with the default setup from Create, and each contact pair result is printed
''' with its fitted slope in ohms and its R² value.
''' </summary>
Dim contactCheck = M91FastHall.MeasureContactCheck(ContactCheckMeasurementSetup.Create())
For Each pair In contactCheck.ContactPairIvResults
    Console.WriteLine("Contact check " & pair.ContactPair.ToString() & ": slope " & pair.Slope & " ohm, R² = " & pair.RSquared)
Next

''' <summary>
''' The optimization result's Setup is read for ExcitationValueEnd, and diagnostics are fetched by a
''' separate call after the measurement has finished.
''' </summary>
Dim optimization = M91FastHall.MeasureContactCheckOptimization(ContactCheckOptimizationMeasurementSetup.Create())
Console.WriteLine("Optimized excitation: " & optimization.Setup.ExcitationValueEnd & ", diagnostics: " & M91FastHall.GetContactCheckDiagnosticResults().Success)

''' <summary>
''' Both resistivity runs use a 0.001 excitation. The default Create is reported as van der Pauw,
''' and the second run passes True to Create for the setup printed as Hall bar.
''' </summary>
Dim vanDerPauw = ResistivityMeasurementSetup.Create()
vanDerPauw.ExcitationValue = 0.001
Dim resistivity = M91FastHall.MeasureResistivity(vanDerPauw)
Console.WriteLine("Van der Pauw sheet resistance: " & resistivity.SheetResistivityAverageInOhmsPerSquare & " ohm/sq")
Dim hallBarSetup = ResistivityMeasurementSetup.Create(True)
hallBarSetup.ExcitationValue = 0.001
Dim hallBar = M91FastHall.MeasureResistivity(hallBarSetup)
Console.WriteLine("Hall bar sheet resistance: " & hallBar.SheetResistivityAverageInOhmsPerSquare & " ohm/sq")

Dim fourWire = M91FastHall.MeasureFourWire(FourWireMeasurementSetup.Create())
Console.WriteLine("Four-wire resistance: " & fourWire.ResistanceAverageInOhms & " ohm, SNR " & fourWire.ResistanceSnr)

''' <summary>
''' CreateWithLink is given 1.0. The result gives carrier type, sheet concentration per m² and
''' mobility in m²/Vs.
''' </summary>
Dim fastHall = M91FastHall.MeasureFastHall(FastHallMeasurementSetup.CreateWithLink(1.0))
Console.WriteLine("FastHall: " & fastHall.CarrierType.ToString() & " type, sheet density " & fastHall.SheetCarrierConcentrationAveragePerMetersSquared & " /m², mobility " & fastHall.MobilityAverageInMetersSquaredPerVoltSecond & " m²/Vs")

''' <summary>
''' With field reversal off, the return value of MeasureDcHall is not used. The Hall voltage is read
''' afterward through GetDcHallMeasurementResults.
''' </summary>
Dim dcHall = DcHallMeasurementSetup.Create()
dcHall.WithFieldReversal = False
M91FastHall.MeasureDcHall(dcHall)
Console.WriteLine("DC Hall: Hall voltage " & M91FastHall.GetDcHallMeasurementResults().HallVoltageAverageInVolts & " V")

''' <summary>
''' The same setup object is reused with reversal on. The script prints IsDcHallMeasurementWaiting,
''' then calls MeasureDcHallContinue, and reads the reversed-field results from its return value.
''' </summary>
dcHall.WithFieldReversal = True
M91FastHall.MeasureDcHall(dcHall)
Console.WriteLine("DC Hall waiting for field reversal: " & M91FastHall.IsDcHallMeasurementWaiting)
Dim reversed = M91FastHall.MeasureDcHallContinue()
Console.WriteLine("DC Hall with field reversal: Hall voltage " & reversed.HallVoltageAverageInVolts & " V, mobility " & reversed.MobilityAverageInMetersSquaredPerVoltSecond & " m²/Vs")

''' <summary>
''' Calibration goes in this order: mux routing, then the current source (enabled, 10 mA range,
''' value 0.001, last argument 10), then the 1 V measure range, and finally the voltage and current
''' readings are queried.
''' </summary>
M91FastHall.CalibrationConfigureMux(1, 1, 0, 0)
M91FastHall.CalibrationConfigureCurrentSource(True, M91CurrentSourceRange._10mA, 0.001, 10)
M91FastHall.CalibrationSetVoltageMeasurementRange(M91VoltageMeasureRange._1V)
Console.WriteLine("Calibration reading: " & M91FastHall.QueryCalibrationVoltageMeasurementReading() & " V, " & M91FastHall.QueryCalibrationCurrentMeasurementReading() & " A")

''' <summary>
''' Both outputs are set first, then read back in one line alongside the analog and digital inputs.
''' </summary>
M91FastHall.AnalogOutput = 2.5
M91FastHall.DigitalOutput = 5
Console.WriteLine("Analog in " & M91FastHall.AnalogInput & " V, analog out " & M91FastHall.AnalogOutput & " V, digital in " & M91FastHall.DigitalInput & ", digital out " & M91FastHall.DigitalOutput)
''' <summary>
''' A DC Hall run with reversal still on is started and then reset, and MeasurementRunning is
''' printed after the reset.
''' </summary>
M91FastHall.MeasureDcHall(dcHall)
M91FastHall.ResetRunningMeasurement()
Console.WriteLine("Reset the DC Hall waiting for field reversal; measurement running: " & M91FastHall.MeasurementRunning)
