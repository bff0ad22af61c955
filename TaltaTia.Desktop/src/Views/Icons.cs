/*
 * Builds a fixed set of icon shapes once, when the class is first used, by parsing path-markup
 * strings into Avalonia Geometry objects. Each field joins literal path commands with circle
 * fragments from Circle and passes the result to G. Because the parsing runs in static
 * initializers, a string that fails to parse throws during type initialization, and then no field
 * of the class can be used.
 */
using System;
using Avalonia.Media;

namespace TaltaTia.Desktop.Views;

/// <summary>
/// Hand-tuned outline icon geometries. Every path is authored on a 24×24
/// viewport (Avalonia geometry paths ignore surrounding whitespace, so the
/// strings stay readable).
///
/// Circle segments are spliced in via a tiny helper that emits two relative
/// arc commands per circle, so full circles render clean at small sizes.
/// </summary>
public static class Icons
{
    private static Geometry G(string d) => Geometry.Parse(d);

    /// <summary>
    /// Invariant formatting keeps '.' as the decimal point, so a culture with comma decimals cannot
    /// clash with the comma coordinate separators. One arc whose start and end points match draws
    /// nothing, so two half-circle arcs are needed. For example, Circle(9, 19.5, 1.4) gives
    /// "M7.6,19.5 a1.4,1.4 0 1,0 2.8,0 a1.4,1.4 0 1,0 -2.8,0 ". The trailing space lets fragments
    /// be joined directly.
    /// </summary>
    private static string Circle(double cx, double cy, double r) =>
        FormattableString.Invariant($"M{cx - r},{cy} a{r},{r} 0 1,0 {2 * r},0 a{r},{r} 0 1,0 {-2 * r},0 ");

    public static readonly Geometry Home =
        G("");

    /// <summary>
    /// The outline has no Z, so it stays open. Each wheel circle starts its own subpath with M.
    /// </summary>
    public static readonly Geometry Store =
        G("M2,3.5 H5 L7.5,15 H18 L20.5,7 H6 " + Circle(9, 19.5, 1.4) + Circle(16.5, 19.5, 1.4));

    public static readonly Geometry Library =
        G("");

    public static readonly Geometry Download =
        G("");

    /// <summary>
    /// The arc's endpoints are 6.2 apart, which is twice the 3.1 radius, so it draws exactly a half
    /// circle.
    /// </summary>
    public static readonly Geometry Friends =
        G(Circle(9, 8, 3.2) + "M3,20 C3,14.8 15,14.8 15,20 " +
          "M15.5,4.9 A3.1,3.1 0 0 1 15.5,11.1 " +
          "M17.5,14.3 C19.8,14.9 21,16.6 21,19.5");

    public static readonly Geometry Community =
        G("");

    public static readonly Geometry Browser =
        G(Circle(12, 12, 9) + "M3,12 H21 M12,3 C7.8,7.5 7.8,16.5 12,21 M12,3 C16.2,7.5 16.2,16.5 12,21");

    public static readonly Geometry Ai =
        G("");

    public static readonly Geometry Code =
        G("");

    public static readonly Geometry Profile =
        G(Circle(12, 8, 4) + "M4,21 C4,15 20,15 20,21");

    public static readonly Geometry Settings =
        G("M4,6 H20 M4,12 H20 M4,18 H20 " +
          Circle(9, 6, 2) + Circle(15, 12, 2) + Circle(7.5, 18, 2));

    public static readonly Geometry Link =
        G("");

    public static readonly Geometry Search =
        G(Circle(10.5, 10.5, 6.5) + "M15.5,15.5 L21,21");

    public static readonly Geometry Bell =
        G("");

    public static readonly Geometry Shield =
        G("");

    /// <summary>
    /// The Z closes the body outline. The two strokes that follow cross at (7, 12.25), the midpoint
    /// of both.
    /// </summary>
    public static readonly Geometry Gamepad =
        G("M7,8 H17 " +
          "C20,8 22,12 21.5,15.5 C21,18.5 18,19 16.5,16.5 L15.5,15 " +
          "H8.5 L7.5,16.5 C6,19 3,18.5 2.5,15.5 C2,12 4,8 7,8 Z " +
          "M7,10.5 V14 M5.25,12.25 H8.75 " +
          Circle(16, 11.5, 0.6) + Circle(18, 13.5, 0.6));

    public static readonly Geometry Send =
        G("");

    /// <summary>
    /// The final 0.4-unit vertical stroke serves as the dot.
    /// </summary>
    public static readonly Geometry Question =
        G(Circle(12, 12, 9) + "M9.5,9.5 C9.5,6.6 14.5,6.6 14.5,9.5 C14.5,11.6 12,11.6 12,14 M12,16.8 V17.2");

    public static readonly Geometry Plus =
        G("");

    /// <summary>
    /// The outer ring spans 4.5 to 19.5, so each 4.5-unit tick crosses it, reaching 3 units outside
    /// and 1.5 units inside.
    /// </summary>
    public static readonly Geometry Target =
        G(Circle(12, 12, 7.5) + Circle(12, 12, 2.5) + "M12,1.5 V6 M12,18 V22.5 M1.5,12 H6 M18,12 H22.5");

    public static readonly Geometry Back =
        G("");

    public static readonly Geometry Forward =
        G("");

    public static readonly Geometry Reload =
        G("");

    public static readonly Geometry Star =
        G("");

    public static readonly Geometry Close =
        G("");

    public static readonly Geometry Stop =
        G("");

    public static readonly Geometry Play =
        G("");
}
