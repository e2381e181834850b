/*
 * Pick list over the values of a struct type T, normally an enum. Each value gets display text
 * from GetDisplayValue, and the resulting text-to-value map is built once and cached.
 * AvailableItems is rebuilt from that map on every read, sorted by SortItems and filtered by
 * IsEligible. The conversion helpers translate between ints, display text, enum names and T, so
 * callers can set or read the selection in whichever form they hold.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GARRINIX.Properties;

namespace GARRINIX.Devices.Configurations
{
    public abstract class EnumPickListConfigurationParameter<T> : PickListConfigurationParameter where T: struct
    {
	    private IReadOnlyDictionary<string, T> _displayValues;

		/// <summary>
		/// Reading AvailableItems here builds the items. SelectedItem stays null when no available
		/// item wraps selectedItem, for example when IsEligible excludes it.
		/// </summary>
		protected EnumPickListConfigurationParameter(ReceiverConfiguration parent, T selectedItem)
		:  base(parent)
		{
			foreach (var item in this.AvailableItems)
			{
				if (item.Item.Equals(selectedItem))
				{
					this.SelectedItem = item;
					break;
				}
			}
		}

	    protected EnumPickListConfigurationParameter(ReceiverConfiguration parent)
			: base(parent)
	    { }

		/// <summary>
		/// Gets the available items.
		/// </summary>
		/// <value>A collection of available values to select from to populate the picklist.</value>
		public sealed override IList<PickListItem> AvailableItems
		{
			get
			{
				var availableItems = new List<PickListItem>();
				var displayValues = DisplayValues
					.ToList();

				SortItems(displayValues);

				foreach (KeyValuePair<string, T> displayValue in displayValues)
				{
					PickListItem item = new PickListItem(displayValue.Value, displayValue.Key)
					{
						Description = GetDescription(displayValue.Value)
					};

					if (IsEligible(item, displayValue.Value))
					{
						availableItems.Add(item);
					}
				}

				// The cached list is replaced only when the count differs or a new item is missing
				// from it; items compare by their wrapped value. Readers therefore keep the same
				// list instance while the contents are unchanged. On the first read
				// _availableItems is null, the count comparison is true and the new list is
				// stored.
				if (availableItems.Count != this._availableItems?.Count || !availableItems.All(x => this._availableItems.Contains(x)))
				{
					this._availableItems = availableItems;
				}

				return this._availableItems;
			}
		}
		
		public IReadOnlyDictionary<string, T> DisplayValues
	    {
		    get
		    {
			    if (this._displayValues != null)
			    {
					return this._displayValues;
			    }

				// Built lazily once; later changes that would alter the display text are not
				// picked up.
				this._displayValues = this.CreateDisplayValues();

				return this._displayValues;
		    }
	    }

	    /// <summary>
		/// Gets the types.
		/// </summary>
		protected IReadOnlyList<T> Types => ((T[]) Enum.GetValues(typeof(T))).ToList();

	    public string ConvertToDisplay(T type)
		{
			foreach (var pair in this.DisplayValues)
			{
				if (type.Equals(pair.Value))
				{
					return pair.Key;
				}
			}

			// Values absent from the map fall back to their ToString text.
			return type.ToString();
		}

		protected virtual IReadOnlyDictionary<string, T> CreateDisplayValues()
		{
			Dictionary<string, T> displays = new Dictionary<string, T>();

			foreach (var type in Types)
			{
				string key = GetDisplayValue(type);
				// Dictionary.Add throws ArgumentException if two values share display text, so
				// GetDisplayValue must return distinct strings.
				displays.Add(key, type);
			}

			return displays;
		}

		protected abstract string GetDisplayValue(T type);

		public override List<Tuple<string, string>> GetAdditionalDescriptions()
		{
			return this.AvailableItems
				.Where(item => !String.IsNullOrEmpty(item.Description))
				.Select(item => new Tuple<string, string>(item.DisplayName, item.Description)).ToList();
		}

		protected virtual string GetDescription(T value)
		{
			return null;
		}

		#region Extensions
		public PickListItem GetItem(T enumValue)
		{
			return AvailableItems.FirstOrDefault(item => enumValue.Equals(item.Item));
		}

		/// <summary>
		/// Accepts an int, numeric text, a display text or enum name, or anything Convert.ToInt32
		/// handles. An empty string, a string that is none of those, or a non-string value that
		/// Convert.ToInt32 rejects, gives null.
		/// </summary>
		public int? GetValueAsInt(object value)
	    {
		    if (value is int)
		    {
			    return (int?) value;
		    }

		    string enumKey;
		    if (value is string asString)
		    {
			    enumKey = asString;
			    if (string.IsNullOrEmpty(enumKey))
			    {
				    return null;
			    }

			    // Numeric text is returned as-is, without checking that it is a defined value; for
			    // example "7" gives 7 even when no value 7 exists.
			    if (int.TryParse(enumKey, out var valueAsInt))
			    {
				    return valueAsInt;
			    }

			    var type = GetValueFromString(enumKey);
			    // Non-numeric text is tried as display text, then as an enum name ignoring case.
			    // For example, display text "High" mapped to a value whose number is 2 yields 2.
			    return type == null ? (int?) null : Convert.ToInt32(type);
		    }

		    try
		    {
			    return Convert.ToInt32(value);
		    }
		    catch (Exception)
		    {
				return null;
		    }
	    }

	    public string GetValueAsString(object value)
	    {
		    if (value is T)
		    {
			    var type = (T) value;
			    return ConvertToDisplay(type);
		    }

		    if (value is int)
		    {
			    var enumValue = (int) value;
			    // Reinterprets the int as T through boxing, then reuses the display lookup.
			    var type = (T) (object) enumValue;
			    return ConvertToDisplay(type);
		    }

		    return value as string;
	    }

	    public object GetValueFromInt(int value)
		{
			return (T)(object) value;
		}

		public object GetValueFromString(string value)
		{
			// Lookup order is exact display text, then enum name ignoring case, then integer text;
			// the result is null when all three fail.
			if (this.DisplayValues.ContainsKey(value))
			{
				return this.DisplayValues[value];
			}

			if (Enum.TryParse<T>(value, true, out var result))
			{
				return result;
			}

			if(int.TryParse(value, out int tryParseResult))
			{
				return (T)(object)tryParseResult;
			}

			return null;
		}

		protected virtual bool IsEligible(PickListItem value, T enumValue)
		{
			return true;
		}

		public void Select(T enumValue)
		{
			// A value not found in AvailableItems clears the selection, because GetItem returns
			// null.
			this.SelectedItem = GetItem(enumValue);
		}

	    /// <summary>
	    /// Override to sort the display values how the picklist will be sorted.
	    /// </summary>
	    /// <param name="displayValues">The display values.</param>
	    protected virtual void SortItems(List<KeyValuePair<string, T>> displayValues)
	    {
	    }
	    #endregion
	}
}
