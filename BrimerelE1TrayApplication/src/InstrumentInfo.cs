/*
 * Holds what is known about one connected pipette and turns part of it into cloud metadata JSON.
 * Each read of InstrumentMetadataJSON builds a new TFCMetadata wrapper through
 * GetInstrumentMetadata and serializes it with Json.NET, so the JSON reflects whatever the
 * settable properties hold at that moment.
 */
using Brimerel.E1.CloudWrapper;
using System;
using System.Collections.Generic;

namespace Brimerel.E1.TrayApplication
{
   public class InstrumentInfo
    {
        public string CpuId { get; set; }
        public string TFCDeviceId { get; set; }

        public string SerialNumber { get; set; }
        /// <summary>
        /// Example: SerialNumber "123" gives "E1-ClipTip 123"; a null, empty or whitespace
        /// SerialNumber gives just "E1-ClipTip".
        /// </summary>
        public string Name
        {
            get
            {
                return (String.IsNullOrWhiteSpace(this.SerialNumber)) ? "E1-ClipTip" : ("E1-ClipTip " + this.SerialNumber);
            }        
        }

        public ConnectionType ConnectionType { get; set; }

        public bool ConnectedToCloud { get; set; }

        public bool HasDeviceId { get; set; }

        public bool HasPrincipalId { get; set; }

        public string FirmwareVersion { get; set; }

        public string HardwareVersion { get; set; }

        public int UserNumber { get; set; }

        public int ModelNumber { get; set; }

        public string UserPath { get; set; }

        public string ProductCode { get; set; }

        public List<InstrumentUserSlot> Slots { get; set; }
        public ProgramList ProgramList { get; set; }

        public string InstrumentMetadataJSON
        {
            get
            {
                return Newtonsoft.Json.JsonConvert.SerializeObject(GetInstrumentMetadata());
            }
        }

        /// <summary>
        /// Null strings are written as empty strings, so every field appears in the JSON. A null
        /// Slots list gives an empty slot list rather than a missing one.
        /// </summary>
        private TFCMetadata GetInstrumentMetadata()
        {
            InstrumentMetadata im = new InstrumentMetadata
            {
                CpuId = CpuId ?? string.Empty,
                HardwareVersion = HardwareVersion ?? string.Empty,
                SerialNumber = SerialNumber ?? string.Empty,
            };
            var slotList = new List<Slot>();
            if (Slots != null)
            {
                foreach (var slot in Slots)
                {
                    // Only slots whose PrincipalId differs from the empty string are sent. A null
                    // PrincipalId passes this test and is then written as an empty string by the
                    // ?? below.
                    if (slot.PrincipalId != string.Empty)
                    {
                        var s = new Slot
                        {
                            Number = slot.Number.ToString(),
                            Username = slot.Name ?? string.Empty,
                            E1Name = slot.PipetteName ?? string.Empty,
                            PrincipalId = slot.PrincipalId ?? string.Empty
                        };
                        slotList.Add(s);
                    }
                }
            }
            im.Slots = slotList;
            TFCMetadata tfcm = new TFCMetadata();
            tfcm.InstrumentMetadata = im;
            return tfcm;
        }
    }

}
