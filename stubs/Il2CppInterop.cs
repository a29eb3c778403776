// Stand-in for Il2CppInterop, which no registry serves: the wrapper IL2CPP hands arrays of engine
// objects back in, here over a plain managed array.
namespace Il2CppInterop.Runtime.InteropTypes.Arrays;

public sealed class Il2CppReferenceArray<T> where T : class
{
    readonly T[] items;
    public Il2CppReferenceArray(T[] items) => this.items = items;
    public int Length => items.Length;
    public T this[int index] { get => items[index]; set => items[index] = value; }
    public static implicit operator Il2CppReferenceArray<T>(T[] items) => new(items);
}
