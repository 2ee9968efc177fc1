using System;

namespace Quararel.Xamarin.Models
{
    /// <summary>
    /// How many rows a list shows: Auto (the default value) or an absolute count.
    /// </summary>
    public readonly struct ItemCount
    {
        public ItemCount(int value)
        {
            if (value < 0)
                throw new ArgumentOutOfRangeException(nameof(value));

            Value = value;
            IsAbsolute = true;
        }

        public static ItemCount Auto => default;

        public int Value { get; }

        public bool IsAbsolute { get; }

        public bool IsAuto => !IsAbsolute;
    }
}
