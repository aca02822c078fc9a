using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace DaltaLor
{
    public static class DaltaLorIcons
    {
        static Bitmap CreateStationIcon()
        {
            return CreateBitmap(graphics =>
            {
                DrawGrass(graphics, new RectangleF(0.5f, 4.5f, 23f, 19f));
                DrawLobster(graphics, new RectangleF(1.2f, 0.8f, 21.6f, 22f));
            });
        }

        static Bitmap CreateAiStationIcon()
        {
            return CreateBitmap(graphics =>
            {
                DrawGrass(graphics, new RectangleF(0.5f, 4.5f, 23f, 19f));
                DrawLobster(graphics, new RectangleF(1.2f, 0.8f, 21.6f, 22f));
                using var sparkleFill = new SolidBrush(Cream);
                using var sparkleLine = CreatePen(Ink, 0.9f);
                var sparkle = new[]
                {
                    new PointF(18.2f, 1.2f),
                    new PointF(19.2f, 4.2f),
                    new PointF(22.2f, 5.2f),
                    new PointF(19.2f, 6.2f),
                    new PointF(18.2f, 9.2f),
                    new PointF(17.2f, 6.2f),
                    new PointF(14.2f, 5.2f),
                    new PointF(17.2f, 4.2f)
                };
                graphics.FillPolygon(sparkleFill, sparkle);
                graphics.DrawPolygon(sparkleLine, sparkle);
            });
        }

        static Bitmap CreateControlIcon()
        {
            return CreateBitmap(graphics =>
            {
                using var dial = CreatePen(Ink, 1.7f);
                graphics.DrawArc(dial, 1.8f, 1.8f, 20.4f, 20.4f, 32f, 130f);
                graphics.DrawArc(dial, 1.8f, 1.8f, 20.4f, 20.4f, 212f, 130f);
                using var arrowFill = new SolidBrush(Ink);
                graphics.FillPolygon(arrowFill, new[]
                {
                    new PointF(19.1f, 1.7f),
                    new PointF(22.6f, 2.9f),
                    new PointF(20.2f, 5.3f)
                });
                graphics.FillPolygon(arrowFill, new[]
                {
                    new PointF(4.9f, 22.3f),
                    new PointF(1.4f, 21.1f),
                    new PointF(3.8f, 18.7f)
                });
                DrawGrass(graphics, new RectangleF(5.1f, 8.2f, 13.8f, 13.2f));
                DrawLobster(graphics, new RectangleF(5.1f, 4.2f, 13.8f, 16.3f));
            });
        }

        static Bitmap CreateProjectVisionIcon()
        {
            return CreateBitmap(graphics =>
            {
                using var outline = CreatePen(Ink, 1.25f);
                using var card = new SolidBrush(Cream);
                using var lightLobster = new SolidBrush(LobsterLight);
                using var vein = CreatePen(Grass, 1.6f);
                graphics.FillRoundedRectangle(card, new RectangleF(2f, 2f, 20f, 20f), 2.4f);
                graphics.DrawRoundedRectangle(outline, new RectangleF(2f, 2f, 20f, 20f), 2.4f);
                graphics.FillEllipse(lightLobster, 8.2f, 5f, 7.6f, 7.6f);
                graphics.DrawEllipse(outline, 8.2f, 5f, 7.6f, 7.6f);
                graphics.DrawLine(vein, 12f, 12.4f, 12f, 19f);
                graphics.DrawLine(vein, 12f, 15.5f, 7f, 18.8f);
                graphics.DrawLine(vein, 12f, 15.5f, 17f, 18.8f);
                graphics.FillEllipse(lightLobster, 5.2f, 17f, 3.6f, 3.6f);
                graphics.FillEllipse(lightLobster, 10.2f, 17f, 3.6f, 3.6f);
                graphics.FillEllipse(lightLobster, 15.2f, 17f, 3.6f, 3.6f);
            });
        }

        static Bitmap CreateAgentStartIcon()
        {
            return CreateBitmap(graphics =>
            {
                using var outline = CreatePen(Ink, 1.35f);
                using var card = new SolidBrush(Cream);
                using var lightLobster = new SolidBrush(LobsterLight);
                using var ink = new SolidBrush(Ink);
                using var font = new Font(FontFamily.GenericSansSerif, 14f, FontStyle.Bold, GraphicsUnit.Pixel);
                using var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
                graphics.FillRoundedRectangle(card, new RectangleF(2f, 2f, 20f, 20f), 3f);
                graphics.DrawRoundedRectangle(outline, new RectangleF(2f, 2f, 20f, 20f), 3f);
                graphics.FillEllipse(lightLobster, 5f, 5f, 14f, 14f);
                graphics.DrawEllipse(outline, 5f, 5f, 14f, 14f);
                graphics.DrawString("1", font, ink, new RectangleF(5f, 4.5f, 14f, 14.5f), format);
            });
        }

        static Bitmap CreateSimpleLlmIcon()
        {
            return CreateBitmap(graphics =>
            {
                using var outline = CreatePen(Ink, 1.3f);
                using var bubble = new SolidBrush(Cream);
                using var lightLobster = new SolidBrush(LobsterLight);
                graphics.FillRoundedRectangle(bubble, new RectangleF(2f, 3f, 20f, 15f), 3f);
                graphics.DrawRoundedRectangle(outline, new RectangleF(2f, 3f, 20f, 15f), 3f);
                graphics.FillPolygon(bubble, new[]
                {
                    new PointF(7f, 17f),
                    new PointF(6f, 22f),
                    new PointF(12f, 18f)
                });
                graphics.DrawLines(outline, new[]
                {
                    new PointF(7f, 17f),
                    new PointF(6f, 22f),
                    new PointF(12f, 18f)
                });
                graphics.FillEllipse(lightLobster, 6f, 8f, 3f, 3f);
                graphics.FillEllipse(lightLobster, 10.5f, 8f, 3f, 3f);
                graphics.FillEllipse(lightLobster, 15f, 8f, 3f, 3f);
            });
        }

        static Bitmap CreateLlmChatIcon()
        {
            return CreateBitmap(graphics =>
            {
                using var outline = CreatePen(Ink, 1.25f);
                using var user = new SolidBrush(GrassLight);
                using var assistant = new SolidBrush(Cream);
                using var lobster = new SolidBrush(Lobster);
                graphics.FillRoundedRectangle(user, new RectangleF(1.5f, 2f, 16f, 12f), 2.6f);
                graphics.DrawRoundedRectangle(outline, new RectangleF(1.5f, 2f, 16f, 12f), 2.6f);
                graphics.FillRoundedRectangle(assistant, new RectangleF(6.5f, 9f, 16f, 12f), 2.6f);
                graphics.DrawRoundedRectangle(outline, new RectangleF(6.5f, 9f, 16f, 12f), 2.6f);
                graphics.FillEllipse(lobster, 10f, 13.5f, 2.4f, 2.4f);
                graphics.FillEllipse(lobster, 13.5f, 13.5f, 2.4f, 2.4f);
                graphics.FillEllipse(lobster, 17f, 13.5f, 2.4f, 2.4f);
            });
        }

        static Bitmap CreateWhisperIcon()
        {
            return CreateBitmap(graphics =>
            {
                using var outline = CreatePen(Ink, 1.35f);
                using var mic = new SolidBrush(LobsterLight);
                using var waves = CreatePen(Grass, 1.6f);
                graphics.FillRoundedRectangle(mic, new RectangleF(8f, 2f, 8f, 13f), 4f);
                graphics.DrawRoundedRectangle(outline, new RectangleF(8f, 2f, 8f, 13f), 4f);
                graphics.DrawArc(outline, 5.5f, 8f, 13f, 10f, 0f, 180f);
                graphics.DrawLine(outline, 12f, 18f, 12f, 22f);
                graphics.DrawLine(outline, 8.5f, 22f, 15.5f, 22f);
                graphics.DrawBezier(waves, 2f, 7f, 4f, 4f, 4f, 13f, 6f, 10f);
                graphics.DrawBezier(waves, 18f, 7f, 20f, 4f, 20f, 13f, 22f, 10f);
            });
        }

        static Bitmap CreateVariantsIcon()
        {
            return CreateBitmap(graphics =>
            {
                using var outline = CreatePen(Ink, 1.2f);
                using var back = new SolidBrush(GrassLight);
                using var middle = new SolidBrush(Cream);
                using var front = new SolidBrush(LobsterLight);
                graphics.FillRoundedRectangle(back, new RectangleF(1.5f, 5.8f, 14.2f, 15.5f), 2.2f);
                graphics.DrawRoundedRectangle(outline, new RectangleF(1.5f, 5.8f, 14.2f, 15.5f), 2.2f);
                graphics.FillRoundedRectangle(front, new RectangleF(4.4f, 3.3f, 14.2f, 15.5f), 2.2f);
                graphics.DrawRoundedRectangle(outline, new RectangleF(4.4f, 3.3f, 14.2f, 15.5f), 2.2f);
                graphics.FillRoundedRectangle(middle, new RectangleF(7.3f, 1.2f, 15.2f, 16.2f), 2.2f);
                graphics.DrawRoundedRectangle(outline, new RectangleF(7.3f, 1.2f, 15.2f, 16.2f), 2.2f);
                DrawGrass(graphics, new RectangleF(9f, 7.2f, 11.5f, 10.4f));
                DrawLobster(graphics, new RectangleF(9f, 3.2f, 11.5f, 13.2f));
                using var dotFill = new SolidBrush(Ink);
                graphics.FillEllipse(dotFill, 9.4f, 19.5f, 2.2f, 2.2f);
                graphics.FillEllipse(dotFill, 13.6f, 19.5f, 2.2f, 2.2f);
                graphics.FillEllipse(dotFill, 17.8f, 19.5f, 2.2f, 2.2f);
            });
        }

        static Bitmap CreateSnapshotIcon()
        {
            return CreateBitmap(graphics =>
            {
                using var outline = CreatePen(Ink, 1.3f);
                using var seed = new SolidBrush(GrassLight);
                using var sprout = new SolidBrush(Cream);
                graphics.FillRoundedRectangle(seed, new RectangleF(2f, 4.2f, 16.6f, 17.2f), 2.2f);
                graphics.DrawRoundedRectangle(outline, new RectangleF(2f, 4.2f, 16.6f, 17.2f), 2.2f);
                graphics.FillRoundedRectangle(sprout, new RectangleF(5.2f, 1.3f, 16.7f, 17.4f), 2.2f);
                graphics.DrawRoundedRectangle(outline, new RectangleF(5.2f, 1.3f, 16.7f, 17.4f), 2.2f);
                DrawGrass(graphics, new RectangleF(7.5f, 7f, 11.3f, 10.3f));
                DrawLobster(graphics, new RectangleF(7.5f, 3.2f, 11.3f, 13.1f));
                using var check = CreatePen(Grass, 2.2f);
                graphics.DrawLines(check, new[]
                {
                    new PointF(12.8f, 20.4f),
                    new PointF(15.5f, 22.4f),
                    new PointF(21.8f, 16.1f)
                });
            });
        }

        static Bitmap CreateParametersIcon()
        {
            return CreateBitmap(graphics =>
            {
                using var outline = CreatePen(Ink, 1.2f);
                using var sheet = new SolidBrush(Cream);
                using var grassTab = new SolidBrush(GrassLight);
                using var lobsterTab = new SolidBrush(LobsterLight);
                graphics.FillRoundedRectangle(grassTab, new RectangleF(2.2f, 4.2f, 14.6f, 17.6f), 2.2f);
                graphics.DrawRoundedRectangle(outline, new RectangleF(2.2f, 4.2f, 14.6f, 17.6f), 2.2f);
                graphics.FillRoundedRectangle(sheet, new RectangleF(6.2f, 1.6f, 15.6f, 18.8f), 2.2f);
                graphics.DrawRoundedRectangle(outline, new RectangleF(6.2f, 1.6f, 15.6f, 18.8f), 2.2f);
                using var lobsterRule = CreatePen(Lobster, 1.8f);
                using var grassRule = CreatePen(Grass, 1.8f);
                graphics.DrawLine(lobsterRule, 9.1f, 7.4f, 18.6f, 7.4f);
                graphics.DrawLine(grassRule, 9.1f, 11.2f, 18.6f, 11.2f);
                graphics.DrawLine(lobsterRule, 9.1f, 15f, 14.8f, 15f);
                using var dotFill = new SolidBrush(Ink);
                graphics.FillEllipse(dotFill, 16.4f, 14.1f, 2.2f, 2.2f);
                graphics.FillEllipse(dotFill, 19.4f, 14.1f, 2.2f, 2.2f);
            });
        }

        static Bitmap CreateAllSlidersIcon()
        {
            return CreateBitmap(graphics =>
            {
                using var sheet = new SolidBrush(Cream);
                using var outline = CreatePen(Ink, 1.25f);
                using var lobsterRule = CreatePen(Lobster, 1.8f);
                using var grassRule = CreatePen(Grass, 1.8f);
                using var knobFill = new SolidBrush(Ink);
                graphics.FillRoundedRectangle(sheet, new RectangleF(1.5f, 2f, 21f, 20f), 2.4f);
                graphics.DrawRoundedRectangle(outline, new RectangleF(1.5f, 2f, 21f, 20f), 2.4f);
                graphics.DrawLine(lobsterRule, 5f, 7f, 19f, 7f);
                graphics.DrawLine(grassRule, 5f, 12f, 19f, 12f);
                graphics.DrawLine(lobsterRule, 5f, 17f, 19f, 17f);
                graphics.FillEllipse(knobFill, 8f, 4.8f, 4.4f, 4.4f);
                graphics.FillEllipse(knobFill, 14f, 9.8f, 4.4f, 4.4f);
                graphics.FillEllipse(knobFill, 10f, 14.8f, 4.4f, 4.4f);
            });
        }

        static Bitmap CreateSliderGroupIcon()
        {
            return CreateBitmap(graphics =>
            {
                using var sheet = new SolidBrush(Cream);
                using var outline = CreatePen(Ink, 1.45f);
                using var lobsterRule = CreatePen(Lobster, 1.8f);
                using var grassRule = CreatePen(Grass, 1.8f);
                using var knobFill = new SolidBrush(Ink);
                graphics.FillRoundedRectangle(sheet, new RectangleF(4f, 4f, 16f, 16f), 2.4f);
                graphics.DrawRoundedRectangle(outline, new RectangleF(4f, 4f, 16f, 16f), 2.4f);
                graphics.DrawLine(lobsterRule, 7f, 9f, 17f, 9f);
                graphics.DrawLine(grassRule, 7f, 15f, 17f, 15f);
                graphics.FillEllipse(knobFill, 9f, 6.8f, 4.4f, 4.4f);
                graphics.FillEllipse(knobFill, 13f, 12.8f, 4.4f, 4.4f);
                graphics.DrawLine(outline, 1.5f, 5f, 1.5f, 19f);
                graphics.DrawLine(outline, 1.5f, 5f, 3.2f, 5f);
                graphics.DrawLine(outline, 1.5f, 19f, 3.2f, 19f);
            });
        }

        static Bitmap CreateSliderBackupIcon()
        {
            return CreateBitmap(graphics =>
            {
                using var sheet = new SolidBrush(Cream);
                using var outline = CreatePen(Ink, 1.35f);
                using var grassRule = CreatePen(Grass, 1.8f);
                using var lobsterRule = CreatePen(Lobster, 2.1f);
                using var knobFill = new SolidBrush(Ink);
                graphics.FillRoundedRectangle(sheet, new RectangleF(2f, 2f, 20f, 13f), 2.2f);
                graphics.DrawRoundedRectangle(outline, new RectangleF(2f, 2f, 20f, 13f), 2.2f);
                graphics.DrawLine(grassRule, 5f, 8.5f, 19f, 8.5f);
                graphics.FillEllipse(knobFill, 10f, 6.3f, 4.4f, 4.4f);
                graphics.DrawLine(lobsterRule, 12f, 13.5f, 12f, 21.5f);
                graphics.DrawLines(lobsterRule, new[]
                {
                    new PointF(8.5f, 18.2f),
                    new PointF(12f, 21.7f),
                    new PointF(15.5f, 18.2f)
                });
                graphics.DrawLine(outline, 6f, 22f, 18f, 22f);
            });
        }

        static Bitmap CreateRestoreIcon()
        {
            return CreateBitmap(graphics =>
            {
                using var document = new SolidBrush(Cream);
                using var outline = CreatePen(Ink, 1.3f);
                using var arrow = CreatePen(Lobster, 2.1f);
                graphics.FillRoundedRectangle(document, new RectangleF(6.5f, 1.5f, 15f, 18f), 2.2f);
                graphics.DrawRoundedRectangle(outline, new RectangleF(6.5f, 1.5f, 15f, 18f), 2.2f);
                graphics.DrawLine(outline, 10f, 6f, 18f, 6f);
                graphics.DrawLine(outline, 10f, 10f, 18f, 10f);
                graphics.DrawLine(arrow, 12f, 22f, 4f, 14f);
                graphics.DrawLines(arrow, new[]
                {
                    new PointF(4f, 14f),
                    new PointF(4.3f, 19f),
                    new PointF(9f, 14.5f)
                });
            });
        }

        static Bitmap CreateBakeIcon()
        {
            return CreateBitmap(graphics =>
            {
                using var box = new SolidBrush(GrassLight);
                using var print = new SolidBrush(LobsterLight);
                using var outline = CreatePen(Ink, 1.25f);
                using var down = CreatePen(Lobster, 2f);
                graphics.FillPolygon(box, new[]
                {
                    new PointF(2f, 15f),
                    new PointF(12f, 10f),
                    new PointF(22f, 15f),
                    new PointF(12f, 20f)
                });
                graphics.DrawPolygon(outline, new[]
                {
                    new PointF(2f, 15f),
                    new PointF(12f, 10f),
                    new PointF(22f, 15f),
                    new PointF(12f, 20f)
                });
                graphics.FillRectangle(print, 7f, 2f, 10f, 7f);
                graphics.DrawRectangle(outline, 7f, 2f, 10f, 7f);
                graphics.DrawLine(down, 12f, 8.5f, 12f, 14f);
                graphics.DrawLines(down, new[]
                {
                    new PointF(8.7f, 11.2f),
                    new PointF(12f, 14.5f),
                    new PointF(15.3f, 11.2f)
                });
            });
        }

        static Bitmap CreateBitmap(Action<Graphics> draw)
        {
            var bitmap = new Bitmap(24, 24, PixelFormat.Format32bppArgb);
            bitmap.SetResolution(96f, 96f);
            using (var graphics = Graphics.FromImage(bitmap))
            {
                graphics.Clear(Color.Transparent);
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
                graphics.CompositingQuality = CompositingQuality.HighQuality;
                draw(graphics);
            }
            return bitmap;
        }

        static void DrawGrass(Graphics graphics, RectangleF bounds)
        {
            var original = graphics.Save();
            ApplyNormalizedTransform(graphics, bounds);
            using var grass = CreatePen(Grass, 1.7f);
            using var highlight = CreatePen(GrassLight, 1.3f);
            graphics.DrawBezier(grass, 4f, 23f, 4f, 16f, 2f, 10f, 3f, 5f);
            graphics.DrawBezier(highlight, 7f, 23f, 8f, 15f, 10f, 10f, 12f, 5f);
            graphics.DrawBezier(grass, 18f, 23f, 17f, 16f, 19f, 11f, 22f, 7f);
            graphics.DrawBezier(highlight, 21f, 23f, 20f, 17f, 22f, 14f, 24f, 12f);
            graphics.Restore(original);
        }

        static void DrawLobster(Graphics graphics, RectangleF bounds)
        {
            var original = graphics.Save();
            ApplyNormalizedTransform(graphics, bounds);
            using var ink = CreatePen(Ink, 1.25f);
            using var fineInk = CreatePen(Ink, 0.95f);
            using var body = new SolidBrush(Lobster);
            using var highlight = new SolidBrush(LobsterLight);
            using var eyeFill = new SolidBrush(Ink);
            using var antenna = CreatePen(Lobster, 2.5f);

            graphics.DrawBezier(antenna, 9.2f, 8.8f, 7.1f, 7.4f, 6.3f, 5.0f, 4.2f, 4.0f);
            graphics.DrawBezier(antenna, 14.8f, 8.8f, 16.9f, 7.4f, 17.7f, 5.0f, 19.8f, 4.0f);
            graphics.DrawArc(antenna, 1.7f, 2.2f, 6.7f, 7.2f, 58f, 242f);
            graphics.DrawArc(antenna, 15.6f, 2.2f, 6.7f, 7.2f, 240f, 242f);

            graphics.DrawBezier(fineInk, 10.8f, 5.0f, 8.6f, 2.7f, 7.8f, 1.5f, 6.3f, 0.8f);
            graphics.DrawBezier(fineInk, 13.2f, 5.0f, 15.4f, 2.7f, 16.2f, 1.5f, 17.7f, 0.8f);
            graphics.FillEllipse(body, 8.4f, 4.4f, 7.2f, 7.5f);
            graphics.DrawEllipse(ink, 8.4f, 4.4f, 7.2f, 7.5f);
            graphics.FillEllipse(highlight, 10.2f, 5.2f, 3.2f, 2.4f);
            graphics.FillEllipse(eyeFill, 9.6f, 5.2f, 1.25f, 1.25f);
            graphics.FillEllipse(eyeFill, 13.2f, 5.2f, 1.25f, 1.25f);

            using var tail = new GraphicsPath();
            tail.AddBezier(8.9f, 10.3f, 8.3f, 14.2f, 8.7f, 18.8f, 12.0f, 22.5f);
            tail.AddBezier(12.0f, 22.5f, 15.3f, 18.8f, 15.7f, 14.2f, 15.1f, 10.3f);
            tail.CloseFigure();
            graphics.FillPath(body, tail);
            graphics.DrawPath(ink, tail);
            graphics.DrawLine(fineInk, 9.2f, 13.4f, 14.8f, 13.4f);
            graphics.DrawLine(fineInk, 9.3f, 16.4f, 14.7f, 16.4f);
            graphics.DrawLine(fineInk, 10.1f, 19.1f, 13.9f, 19.1f);
            graphics.DrawLine(fineInk, 9.0f, 11.5f, 5.8f, 13.7f);
            graphics.DrawLine(fineInk, 9.0f, 14.4f, 5.7f, 16.9f);
            graphics.DrawLine(fineInk, 15.0f, 11.5f, 18.2f, 13.7f);
            graphics.DrawLine(fineInk, 15.0f, 14.4f, 18.3f, 16.9f);

            graphics.Restore(original);
        }

        static void ApplyNormalizedTransform(Graphics graphics, RectangleF bounds)
        {
            graphics.TranslateTransform(bounds.X, bounds.Y);
            graphics.ScaleTransform(bounds.Width / 24f, bounds.Height / 24f);
        }

        static Pen CreatePen(Color color, float width)
        {
            return new Pen(color, width)
            {
                StartCap = LineCap.Round,
                EndCap = LineCap.Round,
                LineJoin = LineJoin.Round
            };
        }

        static void FillRoundedRectangle(this Graphics graphics, Brush brush, RectangleF bounds, float radius)
        {
            using var path = CreateRoundedRectanglePath(bounds, radius);
            graphics.FillPath(brush, path);
        }

        static void DrawRoundedRectangle(this Graphics graphics, Pen pen, RectangleF bounds, float radius)
        {
            using var path = CreateRoundedRectanglePath(bounds, radius);
            graphics.DrawPath(pen, path);
        }

        static GraphicsPath CreateRoundedRectanglePath(RectangleF bounds, float radius)
        {
            var diameter = radius * 2f;
            var path = new GraphicsPath();
            path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180f, 90f);
            path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270f, 90f);
            path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0f, 90f);
            path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90f, 90f);
            path.CloseFigure();
            return path;
        }

        static readonly Color Ink = Color.FromArgb(35, 55, 50);
        static readonly Color Lobster = Color.FromArgb(232, 101, 43);
        static readonly Color LobsterLight = Color.FromArgb(255, 166, 92);
        static readonly Color Grass = Color.FromArgb(91, 139, 67);
        static readonly Color GrassLight = Color.FromArgb(151, 184, 91);
        static readonly Color Cream = Color.FromArgb(255, 246, 218);

        public static Bitmap Logo { get; } = CreateStationIcon();

        public static Bitmap Station { get; } = CreateStationIcon();

        public static Bitmap AiStation { get; } = CreateAiStationIcon();

        public static Bitmap ProjectControl { get; } = CreateControlIcon();

        public static Bitmap ProjectVision { get; } = CreateProjectVisionIcon();

        public static Bitmap AgentStart { get; } = CreateAgentStartIcon();

        public static Bitmap SimpleLlm { get; } = CreateSimpleLlmIcon();

        public static Bitmap LlmChat { get; } = CreateLlmChatIcon();

        public static Bitmap Whisper { get; } = CreateWhisperIcon();

        public static Bitmap ProjectVariants { get; } = CreateVariantsIcon();

        public static Bitmap ProjectSnapshot { get; } = CreateSnapshotIcon();

        public static Bitmap ProjectParameters { get; } = CreateParametersIcon();

        public static Bitmap AllSliders { get; } = CreateAllSlidersIcon();

        public static Bitmap SliderGroup { get; } = CreateSliderGroupIcon();

        public static Bitmap SliderBackup { get; } = CreateSliderBackupIcon();

        public static Bitmap FileBackup { get; } = CreateSnapshotIcon();

        public static Bitmap FileRestore { get; } = CreateRestoreIcon();

        public static Bitmap Backup { get; } = CreateSnapshotIcon();

        public static Bitmap Soul { get; } = CreateProjectVisionIcon();

        public static Bitmap Viewport { get; } = CreateAiStationIcon();

        public static Bitmap Bake { get; } = CreateBakeIcon();

        public static Bitmap RhinoActions { get; } = CreateControlIcon();

        public static Bitmap Settings { get; } = CreateControlIcon();
    }
}
