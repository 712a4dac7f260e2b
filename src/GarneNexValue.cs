namespace ZenreVex {

  // Box for making value types nullable
  internal sealed class GarneNexValue<T> {
    /// <summary>
    /// Get-only, so Value stays fixed once the constructor runs.
    /// </summary>
    public T Value { get; }
    public GarneNexValue(T value) {
      Value = value;
    }
  }
}
