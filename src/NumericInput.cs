using System;
/// <summary>Reads a numeric field's value exactly: a value with more than two decimals is refused, never rounded.</summary>
public static class NumericInput{public static decimal ExactDecimal(decimal value,string caption){if(value!=Math.Round(value,2))throw new ArgumentException(caption+" en çok iki ondalık olmalı.");return value;}}
