/*
 * Pairs a component name with a sorted, byte-keyed dictionary of text, both settable after
 * construction; the dictionary is held by reference, so holders of the same instance see each
 * other's edits.
 */
using J1939;
using System.Collections.Generic;

namespace SELRIVAN
{
    // Provide a shareable container for linking SA+DTC -> Description
    internal class MBCDM1TextEntry
    {
        public MBCDM1TextEntry(string oc_component, SortedDictionary<byte, string> oc_fmiDict)
        {
            Component = oc_component;
            FmiDictionary = oc_fmiDict;
        }

        public string Component { set; get; }
        public SortedDictionary<byte, string> FmiDictionary { set; get; }
    }
}
