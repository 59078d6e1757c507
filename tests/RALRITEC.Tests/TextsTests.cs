/*
 * Checks how status codes and enum values turn into display text. Instrument error bits, exact
 * instrument state words and communication error numbers are each looked up in the Strings
 * resources. The tests also check the type converter on MeasurementResult and the application mode
 * when no conformance settings are present.
 */
using System.ComponentModel;
using RALRITEC.Models;
using RALRITEC.Resources;
using RALRITEC.Services;
using Xunit;

namespace RALRITEC.Tests
{
    public class TextsTests
    {
        [Fact]
        public void InstrumentErrorsListsTheTextOfEachBitLowestFirst()
        {
            // 0x05 sets bits 0 and 2, which map to the temperature text and the dilution flow text
            // in that order; the separator follows every text, including the last.
            Assert.Equal(Strings.T_Temperature_out_of_range + "," + Strings.T_Dilution_flow_error + ",",
                InstrumentErrors.GetString(0x05, ','));
            // No bits set gives an empty string.
            Assert.Equal(string.Empty, InstrumentErrors.GetString(0));
        }

        [Fact]
        public void InstrumentStatesLooksUpExactStatusWordsOnly()
        {
            Assert.Equal(Strings.T_Instrument_idle, InstrumentStates.Lookup(InstrumentStates.Idle));
            // The warm-up state maps to a fixed English text rather than a resource.
            Assert.Equal("Instrument warm-up", InstrumentStates.Lookup(InstrumentStates.WarmUp));
            // Idle combined with the AC flag matches no single state, so the lookup gives an empty
            // string.
            Assert.Equal(string.Empty, InstrumentStates.Lookup(InstrumentStates.Idle | InstrumentStates.ACPluggedIn));
        }

        [Fact]
        public void CommunicationErrorsGiveTheirTextsAndUnknownOtherwise()
        {
            Assert.Equal(Strings.T_Command_failed, CommunicationErrors.GetErrorString(CommunicationErrors.Err_Command_Failed));
            // An error number with no text of its own falls back to the unknown-error text.
            Assert.Equal(Strings.T_Unknown_error, CommunicationErrors.GetErrorString(99));
        }

        [Fact]
        public void MeasurementResultConvertsToItsLocalizedText()
        {
            // The converter comes from TypeDescriptor for the enum type; Pass converts to the
            // literal "Pass", while Invalid converts to its resource text.
            TypeConverter converter = TypeDescriptor.GetConverter(MeasurementResult.Pass);
            Assert.Equal("Pass", converter.ConvertToString(MeasurementResult.Pass));
            Assert.Equal(Strings.MeasurementResult_Invalid, converter.ConvertToString(MeasurementResult.Invalid));
        }

        [Fact]
        public void ApplicationModeIsNormalWithoutConformanceSettings()
        {
            Assert.Equal(AppMode.Normal, ApplicationMode.Value());
        }
    }
}
