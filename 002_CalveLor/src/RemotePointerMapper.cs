/*
 * Maps a point on the viewer's zoomed picture box to a pixel of the remote monitor.
 */
namespace CalveLor
{
    using System;
    using System.Drawing;

    internal static class RemotePointerMapper
    {
        /// <summary>
        /// The rectangle where a PictureBox in Zoom mode draws the image, computed as WinForms does,
        /// in float: a 1080×1920 image in a 1000×1000 box is drawn at (219, 0, 562, 999). Empty for
        /// an empty image.
        /// </summary>
        public static Rectangle GetZoomBounds(Size client, Size image)
        {
            if (image.Width <= 0 || image.Height <= 0) return Rectangle.Empty;
            float ratio = Math.Min((float)client.Width / image.Width, (float)client.Height / image.Height);
            int width = (int)(float)(image.Width * ratio);
            int height = (int)(float)(image.Height * ratio);
            return new Rectangle((client.Width - width) / 2, (client.Height - height) / 2, width, height);
        }

        /// <summary>
        /// Maps a point inside the drawn image onto the target size so that the first pixel lands on
        /// 0 and the last on the target's last pixel. False outside the image or while the target is
        /// empty; with no frame yet, the target's own aspect gives the drawn rectangle.
        /// </summary>
        public static bool TryMap(Point local, Size client, Size image, Size target, out Point remote)
        {
            remote = Point.Empty;
            if (target.Width <= 0 || target.Height <= 0) return false;
            Rectangle bounds = GetZoomBounds(client, image.Width > 0 && image.Height > 0 ? image : target);
            if (bounds.Width <= 0 || bounds.Height <= 0 || !bounds.Contains(local)) return false;
            remote = new Point(Scale(local.X - bounds.X, bounds.Width, target.Width),
                Scale(local.Y - bounds.Y, bounds.Height, target.Height));
            return true;
        }

        private static int Scale(int offset, int drawn, int target)
        {
            if (drawn <= 1) return 0;
            int value = (int)Math.Round(offset * (target - 1) / (double)(drawn - 1));
            return Math.Max(0, Math.Min(target - 1, value));
        }
    }
}
