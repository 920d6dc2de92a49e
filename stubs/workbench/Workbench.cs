// Stand-in for the mail workbench, which is not part of this project: an empty window with the product's name.
using System;
using System.Windows.Forms;

class Workbench {
  [STAThread]
  static void Main() { Application.Run(new Form { Text = "九域邮件工作台" }); }
}
