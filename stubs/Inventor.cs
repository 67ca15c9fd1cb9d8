// A plain stand-in for Autodesk Inventor and its COM interop, so that AILink1 builds and runs where
// Inventor is not. Inventor counts as running when INVENTOR_DOCUMENT names a document file, which is
// then its active document. A .iam file is an assembly: one occurrence a line, each child indented two
// spaces more than its parent, fields split by ';':
// name;visible (1 or 0);ambient r g b;diffuse r g b;emissive r g b;specular r g b;opacity;reflectivity
// Any other file is a part document. There is no modeller: SaveAs writes an STL with one empty solid
// for each occurrence that is visible.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

public static class Marshal
{
    public static object GetActiveObject(string progID)
    {
        string path = Environment.GetEnvironmentVariable("INVENTOR_DOCUMENT");
        if (File.Exists(path) == false)
            throw new COMException("Operation unavailable");

        Inventor.Application application = new Inventor.Application();
        if (path.EndsWith(".iam", StringComparison.OrdinalIgnoreCase))
            application.ActiveDocument = new Inventor.AssemblyDocument(File.ReadAllLines(path));
        else
            application.ActiveDocument = new Inventor.Document();
        return application;
    }
}

namespace Inventor
{
    public enum StyleSourceTypeEnum
    {
    }

    public class Application
    {
        public Document ActiveDocument;
    }

    public class Document
    {
    }

    public class AssemblyDocument : Document
    {
        public AssemblyComponentDefinition ComponentDefinition = new AssemblyComponentDefinition();
        private List<ComponentOccurrence> m_AllOccurrences = new List<ComponentOccurrence>();

        public AssemblyDocument(string[] lines)
        {
            List<ComponentOccurrences> levels = new List<ComponentOccurrences>();
            levels.Add(ComponentDefinition.Occurrences);
            foreach (string line in lines.Where(l => l.Trim().Length > 0))
            {
                int depth = (line.Length - line.TrimStart(' ').Length) / 2;
                ComponentOccurrence occurrence = new ComponentOccurrence(line.Trim().Split(';'));
                levels[depth].m_Items.Add(occurrence);
                levels.RemoveRange(depth + 1, levels.Count - depth - 1);
                levels.Add(occurrence.SubOccurrences);
                m_AllOccurrences.Add(occurrence);
            }
        }

        /// <summary>
        /// SaveCopyAs is ignored here. In Inventor it decides whether the document takes the new
        /// file name or only a copy is written.
        /// </summary>
        public void SaveAs(string FileName, bool SaveCopyAs)
        {
            StringBuilder sb = new StringBuilder();
            foreach (ComponentOccurrence occurrence in m_AllOccurrences.Where(o => o.Visible))
                sb.Append("solid " + occurrence.Name + "\nendsolid " + occurrence.Name + "\n");
            File.WriteAllText(FileName, sb.ToString());
        }
    }

    public class AssemblyComponentDefinition
    {
        public ComponentOccurrences Occurrences = new ComponentOccurrences();
    }

    public class ComponentOccurrences
    {
        internal List<ComponentOccurrence> m_Items = new List<ComponentOccurrence>();

        public int Count
        {
            get { return m_Items.Count; }
        }

        // Inventor's collections count from 1
        public ComponentOccurrence this[int Index]
        {
            get { return m_Items[Index - 1]; }
        }
    }

    public class ComponentOccurrence
    {
        public string Name;
        public bool Visible;
        public ComponentOccurrences SubOccurrences = new ComponentOccurrences();
        private RenderStyle m_RenderStyle;

        public ComponentOccurrence(string[] fields)
        {
            Name = fields[0];
            Visible = fields[1] == "1";
            m_RenderStyle = new RenderStyle(fields);
        }

        /// <summary>
        /// This stub never sets StyleSourceType, whereas Inventor sets it to say where the style
        /// comes from.
        /// </summary>
        public RenderStyle GetRenderStyle(ref StyleSourceTypeEnum StyleSourceType)
        {
            return m_RenderStyle;
        }
    }

    public class RenderStyle
    {
        public double Opacity;
        public double Reflectivity;
        private byte[][] m_Colors;

        public RenderStyle(string[] fields)
        {
            m_Colors = fields.Skip(2).Take(4).Select(f => f.Split(' ').Select(byte.Parse).ToArray()).ToArray();
            Opacity = double.Parse(fields[6], CultureInfo.InvariantCulture);
            Reflectivity = double.Parse(fields[7], CultureInfo.InvariantCulture);
        }

        public void GetAmbientColor(out byte Red, out byte Green, out byte Blue)
        {
            GetColor(0, out Red, out Green, out Blue);
        }

        public void GetDiffuseColor(out byte Red, out byte Green, out byte Blue)
        {
            GetColor(1, out Red, out Green, out Blue);
        }

        public void GetEmissiveColor(out byte Red, out byte Green, out byte Blue)
        {
            GetColor(2, out Red, out Green, out Blue);
        }

        public void GetSpecularColor(out byte Red, out byte Green, out byte Blue)
        {
            GetColor(3, out Red, out Green, out Blue);
        }

        private void GetColor(int index, out byte Red, out byte Green, out byte Blue)
        {
            Red = m_Colors[index][0];
            Green = m_Colors[index][1];
            Blue = m_Colors[index][2];
        }
    }
}
