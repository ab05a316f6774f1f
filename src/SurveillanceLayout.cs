using System;
using System.IO;
using System.Xml.Linq;

namespace HipEye2
{
    /// <summary>
    /// Which camera each slot of the monitoring window shows, kept between sessions in an XML file.
    /// </summary>
    public class SurveillanceLayout
    {
        public readonly int SLOT_EMPTY = -1;

        private string _path;
        private int[,] _slots;  // camera index per slot [x, y]

        /// <summary>
        /// Reads the layout at path for a grid of the given size; slots outside the grid are
        /// dropped, and a missing or unreadable file gives an empty layout.
        /// </summary>
        public static SurveillanceLayout Load(string path, int columns, int rows)
        {
            SurveillanceLayout layout = new SurveillanceLayout();
            layout._path = path;
            layout._slots = new int[columns, rows];

            for(int x = 0; x < columns; x++)
                for(int y = 0; y < rows; y++)
                    layout._slots[x, y] = layout.SLOT_EMPTY;

            try
            {
                foreach(XElement slot in XDocument.Load(path).Root.Elements("slot"))
                {
                    int x = (int)slot.Attribute("x");
                    int y = (int)slot.Attribute("y");
                    if(x >= 0 && x < columns && y >= 0 && y < rows)
                        layout._slots[x, y] = (int)slot.Attribute("camera");
                }
            }
            catch(Exception)
            {
                // Missing or unreadable: the slots stay empty.
            }

            return layout;
        }

        public int GetSlot(int x, int y)
        {
            return _slots[x, y];
        }

        public void SetSlot(int x, int y, int camera)
        {
            _slots[x, y] = camera;
        }

        public void ResetSlot(int x, int y)
        {
            _slots[x, y] = SLOT_EMPTY;
        }

        public void Save()
        {
            XElement root = new XElement("layout");
            for(int x = 0; x < _slots.GetLength(0); x++)
            {
                for(int y = 0; y < _slots.GetLength(1); y++)
                {
                    if(_slots[x, y] != SLOT_EMPTY)
                        root.Add(new XElement("slot", new XAttribute("x", x), new XAttribute("y", y), new XAttribute("camera", _slots[x, y])));
                }
            }

            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path));
                root.Save(_path);
            }
            catch(Exception)
            {
                // The layout is then not kept; closing the window goes on.
            }
        }
    }
}
