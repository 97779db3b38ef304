using System;
using System.Windows.Forms;

namespace Flupr
{
    static class Program
    {
        /* start with the parameter file and the output file */

        [STAThread]
        static void Main(string[] args)
        {
            Form1 form = new Form1();
            form.m_infile = args[0];
            form.m_outfile = args[1];
            Application.Run(form);
        }
    }
}
