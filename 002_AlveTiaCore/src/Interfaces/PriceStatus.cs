/*
 * Six named classes a price can fall into, such as High or Negative.
 */
namespace AlveTia.Core.Interfaces;

public enum PriceStatus { Normal, High, Amazing, Negative, Good, MustRun }
