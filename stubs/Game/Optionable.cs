// Stand-in for the game's Zorro.Core.Optionable<T>: a value that may be absent (the item slot
// handed to CharacterItems.EquipSlot).
namespace Zorro.Core
{
    public struct Optionable<T>
    {
        public bool IsSome;
        public T Value;

        public bool IsNone
        {
            get { return !IsSome; }
        }

        public static Optionable<T> None
        {
            get { return default(Optionable<T>); }
        }

        public static Optionable<T> Some(T value)
        {
            return new Optionable<T> { IsSome = true, Value = value };
        }

        public override string ToString()
        {
            return IsSome ? "Some(" + Value + ")" : "None";
        }
    }
}
