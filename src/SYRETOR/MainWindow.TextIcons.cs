/*
 * Turns a text glyph into a frozen vector image and pairs it with a caption to form a shortcut
 * tile. ConfigurarAtalhoComLegenda asks CriarIconeDeTexto for the image, then gives the Image and
 * TextBlock fixed sizes and styles. The glyph is drawn as geometry, so no image file is needed.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SYRETOR {
    /* Funções específicas da MainWindow (Partial Class)
     */
    public partial class MainWindow {
        private static void ConfigurarAtalhoComLegenda(Image icone, TextBlock texto, string simbolo, string atalho, string familia, double tamanhoSimbolo, Brush cor) {
            icone.Source = CriarIconeDeTexto(simbolo, familia, tamanhoSimbolo, cor);
            icone.Visibility = Visibility.Visible;
            // Whatever size the drawing comes out, Uniform stretch fits it into this 44x44 box
            // with its aspect ratio kept.
            icone.Width = 44;
            icone.Height = 44;
            icone.Stretch = Stretch.Uniform;
            icone.HorizontalAlignment = HorizontalAlignment.Center;
            icone.VerticalAlignment = VerticalAlignment.Center;
            icone.Margin = new Thickness(0);

            texto.Text = atalho;
            texto.Visibility = Visibility.Visible;
            texto.FontFamily = new FontFamily("Segoe UI");
            texto.FontSize = 13;
            texto.FontWeight = FontWeights.Bold;
            texto.Foreground = Brushes.White;
            texto.Width = 180;
            texto.Height = 30;
            texto.MinHeight = 0;
            texto.HorizontalAlignment = HorizontalAlignment.Center;
            texto.VerticalAlignment = VerticalAlignment.Center;
            texto.TextAlignment = TextAlignment.Center;
            // The negative bottom margin lets the caption reach 10 units below its slot, so
            // whatever follows moves up by that much.
            texto.Margin = new Thickness(0, 0, 0, -10);
        }

        private static ImageSource CriarIconeDeTexto(string simbolo, string familia, double tamanho, Brush cor) {
            // Only the "✕" symbol gets a bold weight; every other symbol uses normal weight.
            FormattedText textoSimbolo = new FormattedText(
                simbolo,
                System.Globalization.CultureInfo.CurrentUICulture,
                System.Windows.FlowDirection.LeftToRight,
                new Typeface(new FontFamily(familia), System.Windows.FontStyles.Normal, simbolo == "✕" ? FontWeights.Bold : FontWeights.Normal, System.Windows.FontStretches.Normal),
                tamanho,
                cor,
                1.0
            );

            /* Renderiza glifos específicos de ícones sem depender de arquivos de imagem externos. */
            Geometry geometriaSimbolo = textoSimbolo.BuildGeometry(new System.Windows.Point(0, 0));
            System.Windows.Rect limites = geometriaSimbolo.Bounds;
            // An empty or blank symbol yields geometry with no positive width or height, so the
            // scaling is skipped and no division by zero happens.
            if (limites.Width > 0 && limites.Height > 0) {
                // The longer side becomes 88 units. For bounds 20x40 at (2,5), the scale is
                // min(4.4, 2.2) = 2.2, and the x offset is 50 - 12*2.2 = 23.6, which puts the
                // glyph's center at (50,50).
                double escalaSimbolo = Math.Min(88 / limites.Width, 88 / limites.Height);
                geometriaSimbolo.Transform = new MatrixTransform(
                    escalaSimbolo,
                    0,
                    0,
                    escalaSimbolo,
                    50 - ((limites.X + (limites.Width / 2)) * escalaSimbolo),
                    50 - ((limites.Y + (limites.Height / 2)) * escalaSimbolo)
                );
            }

            DrawingGroup grupo = new DrawingGroup();
            grupo.Children.Add(new GeometryDrawing(cor, null, geometriaSimbolo));
            // Freezing makes the drawing and image immutable, which also lets WPF share them
            // across threads.
            grupo.Freeze();
            DrawingImage imagemFinal = new DrawingImage(grupo);
            imagemFinal.Freeze();

            return imagemFinal;
        }
    }
}
