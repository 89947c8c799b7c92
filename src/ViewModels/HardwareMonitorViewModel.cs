/*
 * Lets the user switch the device's check-enable settings, one by one or all at once.
 * OnInitialActivate appends six switches to FieldsList, plus DacdecChkEna for the RAA2S4253.
 * ModifyAll applies one integer to each listed switch and then to InitFaultToTempDmEna, which is
 * not in the list.
 */
using Microsoft.Win32;
using RICBox.Core;
using RICBox.Core.ViewModels;
using Stylet;
using System.Collections.Generic;
using System.ComponentModel;

namespace RICBox.Product.R_RAA2S425x.ViewModels
{
    public class HardwareMonitorViewModel : Screen
    {
        /// <summary>
        /// Filled in place by OnInitialActivate; Stylet calls OnInitialActivate only on first
        /// activation, so entries are not appended twice.
        /// </summary>
        public List<IDataFieldLiveVM> FieldsList { get; set; } = new();


        public HardwareMonitorViewModel(IRaa2s425xViewModel raa2s425x)
        {
            DisplayName = "Hardware Monitors";
            Raa2s425xViewModel = raa2s425x;
        }
        /// <summary>
        /// Modify all the selection boxes to the selected parameter.
        /// </summary>
        /// <param name="parameter"></param>
        public void ModifyAll(object parameter)
        {
            // A non-integer parameter changes nothing, and a null one throws from ToString.
            if (int.TryParse(parameter.ToString(), out int toSetValue))
            {
                foreach (var mappedVar in FieldsList)
                    try
                    {
                        mappedVar.SetAndLock(toSetValue);
                    }
                    catch (System.Collections.Generic.KeyNotFoundException)
                    {

                    }

                // Set outside the try, so a missing key here throws out of ModifyAll after the
                // listed switches are already set.
                Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx002C.InitFaultToTempDmEna"].SetAndLock(toSetValue);

            }
        }
        protected override void OnInitialActivate()
        {
            base.OnInitialActivate();
            FieldsList.AddRange(
            new[] {
                Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx002C.AdcRngShChkEna"],
                Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx002C.BccToStaticDmEna"],
                Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx002C.BccToTempDmEna"],
                Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx002C.CompChkEna"],
                Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx002C.CsatChkEna"],
                Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx002C.CycCrcEna"],

            });
            // The RAA2S4253 has one additional check switch.
            if (Raa2s425xViewModel.PartNumber == Part.RAA2S4253)
            {
                FieldsList.Add(Raa2s425xViewModel.DataFieldMap["Shadow.ApplCfg.Rx002C.DacdecChkEna"]);


            }
            // The list instance is unchanged, so this explicit notification is what makes the view
            // re-read it.
            NotifyOfPropertyChange("FieldsList");
        }

        public IRaa2s425xViewModel Raa2s425xViewModel { get; }
    }
}
