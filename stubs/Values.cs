// A stand-in for the host's API (CamBam.Values and CamBam.Util): setting values and translation.
using System;

namespace CamBam.Values
{
  public struct CBValue<T>
  {
    public T Value { get; private set; }

    public void SetValue(T value)
    {
      Value = value;
    }

    // An enum value given as its number.
    public void SetValue(int value)
    {
      Value = (T)(typeof(T).IsEnum ? Enum.ToObject(typeof(T), value) : Convert.ChangeType(value, typeof(T)));
    }
  }
}

namespace CamBam.Util
{
  public static class TextTranslation
  {
    // The stand-in has no translations: the text comes back as it is.
    public static string Translate(string text)
    {
      return text;
    }
  }
}
