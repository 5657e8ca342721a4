/*
 * Progress display that a loader updates, reads State from, and shows modally.
 */
using System.Windows.Forms;
namespace JLinkServer
{
  public interface IProgressBar
  {
    string State { get; set; }

    void UpdateState(string State, int Percent = 0);

    DialogResult ShowDialog();
  }
}
