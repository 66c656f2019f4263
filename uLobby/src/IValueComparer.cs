/// <summary>
/// Compares two values of type T for equality through one method.
/// </summary>
internal interface IValueComparer<T>
{
    bool AreEqual(T first, T second);
}
