namespace SixLabors.ImageSharp.Drawing.Processing { }
