/*
 * Declares delegate signatures for updating buttons, text, status and progress values, and the
 * IPage contract through which a wizard page reports its operation and step names and which
 * navigation buttons are enabled.
 */
using System.Windows.Forms;

namespace DataMigrationWizard
{
	public delegate void AddObjectToListViewDelegate();
	
	public delegate void SetButtonProperyDelegate(Button button, bool enabled);
	
	public delegate void AddTextDelegate(string txt);

	public delegate void ShowStatusDelegate(string status);

	public delegate void ShowProcessDelegate(int value);

	public delegate void ThreadCallBack(int process, string text);

	/// <summary>
	/// Wizard page
	/// </summary>
	public interface IPage
	{
		void InitPage();

		string OperationName { get; }

		bool IsNextEnabled { get; }

		bool IsBackEnabled { get; }

		bool IsFinishEnabled { get; }

		bool IsCancelEnabled { get; }
		
		string StepName { get; }
	}
}
