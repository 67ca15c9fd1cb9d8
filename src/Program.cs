/*
 * Attaches to a running Inventor session, takes its active assembly and saves each visible
 * component one at a time as a numbered .stl file with a matching .inf file of its render colours.
 * addcomp first collects the visible occurrences into a shared list. Main then hides them all, and
 * for each list entry it shows only that entry, saves the assembly and writes the style data.
 * Progress goes to <filename>.out, and a <filename>.stp file stops the loop. Afterwards every
 * collected occurrence is made visible again, and the exit code reports the item count or an
 * error.
 */
using System;
using System.Collections;
using System.Linq;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;
using Inventor;

namespace AILink1
{
    class Program
    {
        /// <summary>
        /// Filled by addcomp in depth-first order; position i in this list becomes number i + 1 in
        /// the output file names.
        /// </summary>
        private static ArrayList m_CompOccurrenceArray = new ArrayList();
        private static ArrayList m_VisibleOccurrenceArray = new ArrayList();
        private static Inventor.Application m_InventorApplication;
        private static Inventor.AssemblyDocument m_AssemblyDocument;
        /// <summary>
        /// Set to 1 by isuserstop when the stop file appears; Main then returns -3 instead of the
        /// count.
        /// </summary>
        private static int stopped = 0;
        /// <summary>
        /// Base path for every file this program reads or writes, each formed by appending a
        /// suffix; replaced by the first command-line argument when one is given.
        /// </summary>
        private static string filename = "c:\\file";

        /// <summary>
        /// Adds each visible occurrence and then descends into its sub-occurrences, so a parent
        /// comes before its children; hidden occurrences are still descended into, so their visible
        /// children are collected.
        /// </summary>
        private static void addcomp(ComponentOccurrences CompOccurrences)
        {
            int n = CompOccurrences.Count;

            for (int i = 0; i < n; ++i)
            {
                // Inventor collections are indexed from 1, hence 1 + i.
                if (CompOccurrences[1 + i].Visible == true)
                    m_CompOccurrenceArray.Add(CompOccurrences[1 + i]);

                ComponentOccurrences comps = CompOccurrences[1 + i].SubOccurrences as ComponentOccurrences;
                if (comps.Count > 0)
                    addcomp(comps);
            }
        }

        private static void outmsg(string msg)
        {
            // FileMode.Create truncates the file, so .out holds only the latest message, not a
            // log.
            FileStream fs = new FileStream(filename + ".out", FileMode.Create, FileAccess.Write);
            if (fs != null)
            {
                byte[] data = System.Text.Encoding.Default.GetBytes(msg);
                fs.Write(data, 0, data.Length);
                fs.Close();
            }

        }

        private static bool isuserstop()
        {
            // Polled once per component before any work on it.
            if (System.IO.File.Exists(filename + ".stp") == true)
            {
                stopped = 1;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the number of collected components, -1 if no Inventor instance is running, -2 if
        /// the active document is not an assembly, or -3 if stopped.
        /// </summary>
        static int Main(string[] args)
        {
            if (args.Length > 0)
                filename = args[0];

            // get inventor object
            try
            {
                m_InventorApplication = Marshal.GetActiveObject("Inventor.Application") as Inventor.Application;
            }
            catch (COMException)
            {
                // Error messages use the same name:stage:fraction shape with an empty name.
                outmsg(":-1:0");
                return -1;
            }
            // get assembly document object
            m_AssemblyDocument = m_InventorApplication.ActiveDocument as Inventor.AssemblyDocument;
            if (m_AssemblyDocument == null)
            {
                outmsg(":-2:0");
                return -2;
            }

            Inventor.AssemblyComponentDefinition invAsmDef;
            Inventor.ComponentOccurrences invComps;

            // get assembly definition object
            invAsmDef = m_AssemblyDocument.ComponentDefinition;

            // get component occurrences
            invComps = invAsmDef.Occurrences;

            addcomp(invComps);

            int i;
            int n = m_CompOccurrenceArray.Count;
            // Hiding everything first means that, inside the main loop, at most one collected
            // occurrence is visible when the assembly is saved.
            for (i = 0; i < n; ++i)
            {
                Inventor.ComponentOccurrence invCompOcc2;
                invCompOcc2 = (Inventor.ComponentOccurrence)m_CompOccurrenceArray[i];
                invCompOcc2.Visible = false;
            }

            Inventor.StyleSourceTypeEnum styleSourceType = default(Inventor.StyleSourceTypeEnum);

            for (i = 0; i < n; ++i)
            {
                Inventor.ComponentOccurrence invCompOcc2;
                invCompOcc2 = (Inventor.ComponentOccurrence)m_CompOccurrenceArray[i];
                if (isuserstop() == true)
                    break;
                // Message is name:stage:fraction; stages run 0, 0.33, 0.66, 1, and for i = 2, n =
                // 8 the fraction is "0.250000".
                outmsg(invCompOcc2.Name + ":0:" + ((double)i / n).ToString("0.000000", System.Globalization.CultureInfo.InvariantCulture));

                // Only the previous item can still be visible, because the first loop hid all the
                // others.
                if (i > 0)
                {
                    Inventor.ComponentOccurrence invCompOcc1;
                    invCompOcc1 = (Inventor.ComponentOccurrence)m_CompOccurrenceArray[i - 1];
                    invCompOcc1.Visible = false;
                }

                invCompOcc2.Visible = true;

                outmsg(invCompOcc2.Name + ":0.33:" + ((double)i / n).ToString("0.000000", System.Globalization.CultureInfo.InvariantCulture));

                // With filename "c:\file" and i = 0 this gives "c:\file1.stl"; the .inf file below
                // uses the same number.
                string result = filename + (i + 1).ToString() + ".stl";

                // Any exception in saving, reading the style or writing the .inf skips the
                // remaining steps for this item only; the loop still posts stage 1 and continues.
                try {
                    m_AssemblyDocument.SaveAs(result, true);

                    outmsg(invCompOcc2.Name + ":0.66:" + ((double)i / n).ToString("0.000000", System.Globalization.CultureInfo.InvariantCulture));

                    Inventor.RenderStyle style = invCompOcc2.GetRenderStyle(ref styleSourceType);

                    byte d0, d1, d2, e0, e1, e2, a0, a1, a2, s0, s1, s2;
                    style.GetDiffuseColor(out d0, out d1, out d2);
                    style.GetEmissiveColor(out e0, out e1, out e2);
                    style.GetAmbientColor(out a0, out a1, out a2);
                    style.GetSpecularColor(out s0, out s1, out s2);

                    double opacity = style.Opacity;
                    double refl = style.Reflectivity;

                    // Each line is #KEY=value; colour channels are written as decimal bytes, and
                    // opacity and reflectivity use six decimals with an invariant dot.
                    FileStream fs = new FileStream(filename + (i + 1).ToString() + ".inf", FileMode.Create, FileAccess.Write);
                    StringBuilder sb = new StringBuilder();
                    sb.Append("#NAME=" + invCompOcc2.Name + "\r\n");
                    sb.Append("#ACOLOR=" + a0 + " " + a1 + " " + a2 + "\r\n");
                    sb.Append("#DCOLOR=" + d0 + " " + d1 + " " + d2 + "\r\n");
                    sb.Append("#ECOLOR=" + e0 + " " + e1 + " " + e2 + "\r\n");
                    sb.Append("#SCOLOR=" + s0 + " " + s1 + " " + s2 + "\r\n");
                    sb.Append("#OPACITY=" + opacity.ToString("0.000000", System.Globalization.CultureInfo.InvariantCulture) + "\r\n");
                    sb.Append("#REFLECT=" + refl.ToString("0.000000", System.Globalization.CultureInfo.InvariantCulture) + "\r\n");

                    if (fs != null)
                    {
                        byte[] data = System.Text.Encoding.Default.GetBytes(sb.ToString());
                        fs.Write(data, 0, data.Length);
                        fs.Close();
                    }
                }
                catch (Exception)
                {
                }
                outmsg(invCompOcc2.Name + ":1:" + ((double)i / n).ToString("0.000000", System.Globalization.CultureInfo.InvariantCulture));
            }

            // All collected occurrences were visible at the start, so this restores that state,
            // also after a stop.
            for (i = 0; i < n; ++i)
            {
                Inventor.ComponentOccurrence invCompOcc2;
                invCompOcc2 = (Inventor.ComponentOccurrence)m_CompOccurrenceArray[i];
                invCompOcc2.Visible = true;
            }

            if (stopped == 1)
                return -3;
            return n;
        }
    }
}
