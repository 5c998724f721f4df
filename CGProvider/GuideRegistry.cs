/*
 * Holds one static Hashtable, Entries, which stays null until something assigns it.
 */
using System.Collections;

class GuideRegistry
{
	internal static Hashtable Entries;
}
