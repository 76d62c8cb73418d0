/*
 * Supplies a console surface with no real screen behind it: only the buffer size is stored, the
 * colours are fixed black on white, and the window size is reported as the largest int in each
 * dimension. PSSCSMHost.BufferSize reads and writes this size through the user interface's RawUI
 * property.
 */
using System;
using System.Management.Automation;
using System.Management.Automation.Host;
using System.Web;

namespace obsaLin.ITSMPortal.Helpers.PSH
{
    public class PSSCSMHostRawUserInterface : PSHostRawUserInterface
    {
        /// <summary>
        /// Defaults to 120 columns by 400 rows. A set value is returned unchanged, with no range
        /// check, so zero or negative sizes are kept as given.
        /// </summary>
        private Size bufferSize = new Size(120, 400);

        public override ConsoleColor BackgroundColor
        {
            get
            {
                // Always White, whatever was attempted through the setter.
                return ConsoleColor.White;
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// The one settable geometry value here; every other size or position member either returns
        /// a constant or throws.
        /// </summary>
        public override Size BufferSize
        {
            get
            {
                return bufferSize;
            }
            set
            {
                this.bufferSize = value;
            }
        }

        public override Coordinates CursorPosition
        {
            get
            {
                throw new NotImplementedException();
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        public override int CursorSize
        {
            get
            {
                throw new NotImplementedException();
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        public override void FlushInputBuffer()
        {
            throw new NotImplementedException();
        }

        public override ConsoleColor ForegroundColor
        {
            get
            {
                // Always Black, which together with the White background gives fixed dark text on
                // a light surface.
                return ConsoleColor.Black;
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        public override BufferCell[,] GetBufferContents(Rectangle rectangle)
        {
            throw new NotImplementedException();
        }

        public override bool KeyAvailable
        {
            get
            {
                throw new NotImplementedException();
            }
        }

        public override Size MaxPhysicalWindowSize
        {
            get
            {
                throw new NotImplementedException();
            }
        }

        public override Size MaxWindowSize
        {
            get
            {
                throw new NotImplementedException();
            }
        }

        public override KeyInfo ReadKey(ReadKeyOptions options)
        {
            throw new NotImplementedException();
        }

        public override void ScrollBufferContents(Rectangle source, Coordinates destination, Rectangle clip, BufferCell fill)
        {
            throw new NotImplementedException();
        }

        public override void SetBufferContents(Rectangle rectangle, BufferCell fill)
        {
            throw new NotImplementedException();
        }

        public override void SetBufferContents(Coordinates origin, BufferCell[,] contents)
        {
            throw new NotImplementedException();
        }

        public override Coordinates WindowPosition
        {
            get
            {
                throw new NotImplementedException();
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        public override Size WindowSize
        {
            get
            {
                // Reports Int32.MaxValue, which is 2147483647, for both width and height rather
                // than any measured size.
                return new Size(Int32.MaxValue, Int32.MaxValue);
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        public override string WindowTitle
        {
            get
            {
                throw new NotImplementedException();
            }
            set
            {
                throw new NotImplementedException();
            }
        }
    }
}
