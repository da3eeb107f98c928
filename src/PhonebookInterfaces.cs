using System;
using System.Collections;

namespace PhonebookInterfaces
{
	/// <summary>
	/// The SIM phonebook.
	/// </summary>
	public interface IPhonebook
	{
		bool SetActiveMemory(string memory);
		PhonebookMemory GetMemorySettings();
		bool SaveEntry(PhonebookEntry newEntry);
		bool DeleteEntry(int index);
		PhonebookCollection GetEntries();
	}

	/// <summary>
	/// Size of a phonebook memory.
	/// </summary>
	public class PhonebookMemory
	{
		public string MemLocation;
		public int TotalLocations;
		public int UsedLocations;

		/// <summary>
		/// Creates the memory summary.
		/// </summary>
		/// <param name="memLocation">MemLocation.</param>
		/// <param name="totalLocations">TotalLocations.</param>
		/// <param name="usedLocations">UsedLocations.</param>
		public PhonebookMemory(string memLocation, int totalLocations, int usedLocations)
		{
			MemLocation = memLocation;
			TotalLocations = totalLocations;
			UsedLocations = usedLocations;
		}
	}

	/// <summary>
	/// A phonebook entry.
	/// </summary>
	public class PhonebookEntry
	{
		public int Index;
		public string Number = "";
		public string Name = "";
	}

	/// <summary>
	/// A list of phonebook entries.
	/// </summary>
	public class PhonebookCollection: CollectionBase
	{
		/// <summary>
		/// Adds an entry.
		/// </summary>
		/// <param name="entry">Entry.</param>
		public void Add(PhonebookEntry entry)
		{
			List.Add(entry);
		}

		/// <summary>
		/// Gets the entry at the index.
		/// </summary>
		public PhonebookEntry this[int index]
		{
			get { return (PhonebookEntry)List[index]; }
		}
	}
}
