/*
 * Draws the brand mark as vector shapes rather than a bitmap. Filled letters come first, then a
 * figure-eight ribbon stroked through a clip that cuts a gap along the strand, then the strand
 * stroked on top. All shapes share a 484.09 × 100 coordinate space; MeasureOverride derives the
 * size from that ratio and Render scales the space uniformly. Geometries, brushes and pens are
 * static, so every instance shares them and they are built once for the type.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using System;

namespace GardaDex;

// Marque « NM » : lettres + ruban en huit, dont le brin passe devant (le ruban est évidé le long de
// l'axe du brin). C'est un CONTRÔLE, pas une image : les contours vectoriels restent nets à toute taille.
public sealed class MarqueNm : Control
{
    /// Couleur des lettres.
    public IBrush Encre { get; set; } = new SolidColorBrush(Color.Parse("#0a1128"));

    /// <summary>
    /// Filled with Encre and no pen. Its coordinates start to the right of the 0–100 square that
    /// holds the ribbon, so text and emblem do not overlap.
    /// </summary>
    private static readonly Geometry Lettres = Geometry.Parse(
        "M123.43 72.2V27.82H134.71L147.43 48.35Q148.59 50.29 149.73 52.4Q150.87 54.51 152 57.07Q153.14 59.64 154.3 62.95H153.32Q153.14 60.5 152.95 57.56Q152.76 54.62 152.62 51.86Q152.48 49.09 152.48 47.19V27.82H162.96V72.2H151.66L140.03 53.42Q138.54 50.94 137.31 48.7Q136.08 46.46 134.83 43.81Q133.59 41.17 131.89 37.58H133.1Q133.31 40.78 133.5 43.79Q133.69 46.8 133.8 49.29Q133.92 51.78 133.92 53.42V72.2ZM167.67 72.2V27.82H183.57L189.53 45.72Q190 47.26 190.61 49.8Q191.21 52.34 191.83 55.25Q192.45 58.15 192.97 60.86Q193.49 63.57 193.82 65.54H191.87Q192.2 63.6 192.72 60.9Q193.24 58.19 193.85 55.27Q194.46 52.35 195.06 49.82Q195.67 47.29 196.14 45.72L202.01 27.82H217.94V72.2H207.66V52.72Q207.66 51.24 207.71 48.93Q207.77 46.63 207.84 43.93Q207.91 41.24 207.99 38.5Q208.06 35.76 208.06 33.38H208.68Q208.14 36 207.44 38.78Q206.74 41.57 206.04 44.21Q205.34 46.85 204.7 49.05Q204.07 51.25 203.62 52.72L197.1 72.2H188.53L181.92 52.72Q181.47 51.28 180.82 49.09Q180.17 46.89 179.46 44.25Q178.75 41.61 178.03 38.82Q177.32 36.03 176.72 33.38H177.48Q177.51 35.69 177.57 38.41Q177.62 41.14 177.7 43.86Q177.77 46.58 177.84 48.89Q177.91 51.2 177.91 52.72V72.2ZM238.97 72.2V27.82H244.86V67.03H265.31V72.2ZM285.26 72.91Q280.7 72.91 277.27 70.77Q273.84 68.62 271.93 64.75Q270.02 60.88 270.02 55.75Q270.02 50.54 271.93 46.66Q273.84 42.77 277.27 40.63Q280.7 38.48 285.26 38.48Q289.84 38.48 293.29 40.63Q296.73 42.77 298.64 46.66Q300.55 50.54 300.55 55.75Q300.55 60.88 298.64 64.75Q296.73 68.62 293.29 70.77Q289.84 72.91 285.26 72.91ZM285.26 67.97Q288.56 67.97 290.69 66.26Q292.83 64.56 293.86 61.78Q294.88 59 294.88 55.75Q294.88 52.47 293.86 49.66Q292.83 46.86 290.69 45.14Q288.56 43.43 285.26 43.43Q281.98 43.43 279.88 45.14Q277.77 46.86 276.74 49.65Q275.72 52.44 275.72 55.75Q275.72 59 276.74 61.78Q277.77 64.56 279.88 66.26Q281.98 67.97 285.26 67.97ZM320.61 85.37Q316.89 85.37 314.16 84.42Q311.44 83.47 309.64 81.9Q307.85 80.34 306.83 78.48L311.4 75.73Q312.09 76.68 313.14 77.82Q314.18 78.96 315.96 79.77Q317.74 80.57 320.61 80.57Q324.56 80.57 327.1 78.68Q329.63 76.8 329.63 72.74V66.11H329.11Q328.54 67.09 327.51 68.39Q326.47 69.7 324.56 70.68Q322.64 71.67 319.46 71.67Q315.49 71.67 312.31 69.79Q309.13 67.9 307.28 64.27Q305.44 60.64 305.44 55.41Q305.44 50.22 307.26 46.43Q309.08 42.63 312.27 40.56Q315.46 38.48 319.57 38.48Q322.76 38.48 324.68 39.53Q326.6 40.58 327.65 41.95Q328.71 43.33 329.27 44.25H329.77V38.9H335.22V72.99Q335.22 77.29 333.28 80.03Q331.33 82.78 328.02 84.07Q324.7 85.37 320.61 85.37ZM320.48 66.77Q323.47 66.77 325.52 65.4Q327.57 64.03 328.63 61.46Q329.69 58.88 329.69 55.29Q329.69 51.79 328.65 49.12Q327.6 46.46 325.55 44.95Q323.5 43.44 320.48 43.44Q317.38 43.44 315.3 45.04Q313.22 46.64 312.18 49.31Q311.14 51.99 311.14 55.29Q311.14 58.68 312.19 61.27Q313.25 63.86 315.33 65.31Q317.41 66.77 320.48 66.77ZM343.31 72.2V38.9H348.91V72.2ZM346.14 33.52Q344.59 33.52 343.46 32.46Q342.34 31.4 342.34 29.91Q342.34 28.39 343.46 27.34Q344.59 26.3 346.14 26.3Q347.72 26.3 348.84 27.34Q349.97 28.39 349.97 29.91Q349.97 31.4 348.84 32.46Q347.72 33.52 346.14 33.52ZM370.62 72.91Q366.06 72.91 362.64 70.77Q359.21 68.62 357.3 64.75Q355.39 60.88 355.39 55.75Q355.39 50.54 357.3 46.66Q359.21 42.77 362.64 40.63Q366.06 38.48 370.62 38.48Q373.07 38.48 375.24 39.12Q377.41 39.75 379.19 40.95Q380.98 42.14 382.25 43.88Q383.53 45.61 384.2 47.81L378.84 49.28Q378.49 48 377.76 46.93Q377.02 45.86 375.98 45.07Q374.94 44.28 373.59 43.86Q372.24 43.43 370.63 43.43Q367.36 43.43 365.25 45.14Q363.14 46.85 362.11 49.64Q361.08 52.44 361.08 55.75Q361.08 59.01 362.11 61.79Q363.14 64.57 365.25 66.27Q367.36 67.97 370.63 67.97Q372.27 67.97 373.65 67.52Q375.03 67.08 376.1 66.26Q377.17 65.45 377.9 64.32Q378.63 63.19 378.98 61.85L384.32 63.32Q383.68 65.58 382.38 67.34Q381.09 69.11 379.29 70.36Q377.5 71.61 375.3 72.26Q373.1 72.91 370.62 72.91ZM390.67 72.2V38.9H396.27V72.2ZM393.5 33.52Q391.95 33.52 390.82 32.46Q389.7 31.4 389.7 29.91Q389.7 28.39 390.82 27.34Q391.95 26.3 393.5 26.3Q395.08 26.3 396.2 27.34Q397.33 28.39 397.33 29.91Q397.33 31.4 396.2 32.46Q395.08 33.52 393.5 33.52ZM418.41 72.91Q413.57 72.91 410.06 70.77Q406.54 68.63 404.65 64.79Q402.75 60.94 402.75 55.81Q402.75 50.69 404.6 46.79Q406.46 42.89 409.85 40.69Q413.25 38.48 417.8 38.48Q420.49 38.48 423.08 39.37Q425.68 40.26 427.78 42.22Q429.88 44.18 431.13 47.37Q432.38 50.55 432.38 55.15V57.4H406.39V52.8H429.39L426.78 54.46Q426.78 51.23 425.77 48.72Q424.75 46.22 422.76 44.8Q420.77 43.38 417.8 43.38Q414.84 43.38 412.73 44.83Q410.62 46.28 409.51 48.61Q408.4 50.94 408.4 53.63V56.7Q408.4 60.34 409.66 62.87Q410.92 65.41 413.19 66.71Q415.46 68.01 418.45 68.01Q420.39 68.01 421.98 67.46Q423.56 66.9 424.71 65.77Q425.85 64.64 426.47 62.97L431.84 64.41Q431.07 66.92 429.21 68.84Q427.36 70.76 424.61 71.83Q421.87 72.91 418.41 72.91ZM444.35 27.82V72.2H438.75V27.82ZM463.86 72.91Q460.4 72.91 457.71 71.9Q455.01 70.9 453.27 68.91Q451.52 66.93 450.93 64.06L456.24 62.82Q456.95 65.54 458.91 66.81Q460.86 68.08 463.83 68.08Q467.25 68.08 469.28 66.63Q471.31 65.17 471.31 63.16Q471.31 61.45 470.12 60.33Q468.92 59.2 466.47 58.64L460.91 57.34Q456.37 56.28 454.15 54.02Q451.93 51.76 451.93 48.23Q451.93 45.35 453.55 43.16Q455.17 40.96 457.98 39.72Q460.79 38.48 464.37 38.48Q467.83 38.48 470.26 39.52Q472.69 40.55 474.22 42.36Q475.74 44.18 476.48 46.55L471.42 47.81Q470.74 46.03 469.16 44.6Q467.58 43.16 464.41 43.16Q461.48 43.16 459.54 44.5Q457.59 45.85 457.59 47.89Q457.59 49.7 458.9 50.8Q460.22 51.9 463.1 52.57L468.2 53.76Q472.74 54.83 474.93 57.08Q477.12 59.32 477.12 62.76Q477.12 65.7 475.45 67.99Q473.78 70.28 470.79 71.6Q467.8 72.91 463.86 72.91Z");
    /// <summary>
    /// A closed figure-eight in the 0–100 square whose two loops cross at (50,50). It is only
    /// stroked, never filled.
    /// </summary>
    private static readonly Geometry Ruban = Geometry.Parse(
        "M50,50 C41,31 13,30 13,50 C13,70 41,69 50,50 C59,31 78,31 87,50 C96,69 59,69 50,50 Z");
    /// <summary>
    /// An open curve through the same crossing point (50,50); drawing it last makes it the part of
    /// the ribbon that passes in front.
    /// </summary>
    private static readonly Geometry Brin = Geometry.Parse(
        "M19.29,62.41 C28.09,67.78,43.7,63.3,50,50 C56.3,36.7,67.5,32.71,76.74,38.03");
    // Axe du brin : le ruban est évidé autour pour que le brin passe devant.
    private static readonly Geometry AxeDecoupe = Geometry.Parse(
        "M24.34,64.31 C33.17,65.98,44.78,61.02,50,50 C55.22,38.98,63.8,34.35,71.85,36.11");
    /// <summary>
    /// The gradient runs from x 13 to x 87, the leftmost and rightmost points of the Ruban path, so
    /// the colour shifts across the loops from the darkest stop to the lightest.
    /// </summary>
    private static readonly IBrush Degrade = new LinearGradientBrush
    {
        StartPoint = new RelativePoint(13, 0, RelativeUnit.Absolute),
        EndPoint = new RelativePoint(87, 0, RelativeUnit.Absolute),
        GradientStops =
        {
            new GradientStop(Color.Parse("#0a1128"), 0), new GradientStop(Color.Parse("#0b3a8f"), .5),
            new GradientStop(Color.Parse("#0067d6"), 1)
        }
    };
    /// <summary>
    /// Ribbon and strand share width and gradient so they read as one band; the ribbon's round
    /// joins smooth its closed corners.
    /// </summary>
    private static readonly IPen TraitRuban = new Pen(Degrade, 13, lineJoin: PenLineJoin.Round, miterLimit: 10);
    private static readonly IPen TraitBrin = new Pen(Degrade, 13, lineJoin: PenLineJoin.Miter, miterLimit: 10);
    // Évidement construit une fois : ne pas regénérer une géométrie combinée à chaque rendu.
    private static readonly Geometry Decoupe = new CombinedGeometry(GeometryCombineMode.Exclude,
        new RectangleGeometry(new Rect(0, 0, 100, 100)),
        AxeDecoupe.GetWidenedGeometry(new Pen(Brushes.Black, 19, lineJoin: PenLineJoin.Miter, miterLimit: 10)));

    protected override Size MeasureOverride(Size disponible)
    {
        // With no explicit Height the control is 16 high, and the width follows the ratio: 16 ×
        // 4.8409 ≈ 77.45. An explicit Width is kept even if it breaks the ratio, and the available
        // size is ignored.
        double h = double.IsNaN(Height) ? 16 : Height;
        return new Size(double.IsNaN(Width) ? h * (484.09 / 100) : Width, h);
    }

    public override void Render(DrawingContext ctx)
    {
        // Vue 484,09 × 100 mise à l'échelle du contrôle.
        double f = Math.Min(Bounds.Height / 100, Bounds.Width / 484.09);
        // The scale lasts until the method ends, so the ribbon's own transform below is applied on
        // top of it.
        using var _ = ctx.PushTransform(Matrix.CreateScale(f, f));
        ctx.DrawGeometry(Encre, null, Lettres);
        // Ruban agrandi de 6 % ; seul le ruban est évidé, le brin est tracé par-dessus.
        using (ctx.PushTransform(Matrix.CreateScale(1.06, 1.06) * Matrix.CreateTranslation(-2.86, -2.77)))
        {
            // The clip is popped right after the ribbon so the strand is drawn uncut.
            using (ctx.PushGeometryClip(Decoupe))
                ctx.DrawGeometry(null, TraitRuban, Ruban);
            // Drawn after the clipped ribbon and in the same transform, so it lies over the gap
            // and appears in front.
            ctx.DrawGeometry(null, TraitBrin, Brin);
        }
    }
}
