/*
 * Parses a product's colour strings into Avalonia colours and builds text blocks and canvas
 * positions with them, using one embedded font family. Every colour is parsed once in the
 * constructor, so an unparsable string makes construction fail rather than a later drawing step.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using GardaDex.Moteur;

namespace GardaDex
{
    /// <summary>Construction partagée des composants graphiques de la charte NM.</summary>
    public sealed class CharteNm
    {
        public static readonly FontFamily Famille = new FontFamily("avares://GardaDex/Polices#Inter NM");

        public Color P { get; }
        public Color SurP { get; }
        public Color FinBarre { get; }
        public Color Fonce { get; }
        public Color Slogan { get; }
        public Color Meta { get; }
        public Color Etape { get; }
        public Color Ombre { get; }
        public Color Fond { get; }
        // Titre et pied : repli sur la couleur principale et sur le texte foncé.
        public Color Titre { get; }
        public Color Pied { get; }

        public CharteNm(CouleursProduit c)
        {
            P = Color.Parse(c.Principale);
            SurP = Color.Parse(c.TexteSurPrincipale);
            FinBarre = Color.Parse(c.FinBarre);
            Fonce = Color.Parse(c.TexteFonce);
            Slogan = Color.Parse(c.Slogan);
            Meta = Color.Parse(c.TexteMeta);
            Etape = Color.Parse(c.TexteEtape);
            Ombre = Color.Parse(c.Ombre);
            Fond = Color.Parse(c.Fond);
            Titre = Color.Parse(c.Titre ?? c.Principale);
            Pied = Color.Parse(c.Pied ?? c.TexteFonce);
        }

        /// <summary>
        /// Replaces the alpha and keeps the RGB channels: a = 0.5 gives Math.Round(127.5) = 128.
        /// </summary>
        public static Color Alpha(Color c, double a) => Color.FromArgb((byte)Math.Round(a * 255), c.R, c.G, c.B);
        public static IBrush B(Color c, double a) => new SolidColorBrush(Alpha(c, a));

        /// <summary>
        /// Opacity is applied through the brush colour's alpha, not through the control's Opacity
        /// property.
        /// </summary>
        public TextBlock Texte(string texte, double taille, FontWeight graisse, Color couleur, double opacite = 1) => new TextBlock
        {
            Text = texte, FontFamily = Famille, FontSize = taille, FontWeight = graisse, Foreground = B(couleur, opacite),
        };

        /// <summary>
        /// Sets only the sides passed; a null side leaves that canvas offset untouched, and
        /// returning the control allows use inside initialisers.
        /// </summary>
        public static T Pos<T>(T c, double? gauche = null, double? haut = null, double? droite = null, double? bas = null) where T : Control
        {
            if (gauche is { } g) Canvas.SetLeft(c, g);
            if (haut is { } h) Canvas.SetTop(c, h);
            if (droite is { } dr) Canvas.SetRight(c, dr);
            if (bas is { } ba) Canvas.SetBottom(c, ba);
            return c;
        }
    }
}
