/*
 * Every constructor call replaces the static offsetArray list shared by all instances, dropping
 * its earlier entries.
 */
using System.Collections.Generic;

namespace ScanToPDF.Classes
{
    internal class XrefEntries
    {
        internal static List<ObjectList> offsetArray;
        internal XrefEntries()
        {
            offsetArray = new List<ObjectList>();
        }
    }
}
