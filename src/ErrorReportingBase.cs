using System;

public abstract class ErrorReportingBase : ArchiveOperation
	{
	public		ErrorReportingBase.NodeHandler	Handler;
	public		ApiRequest.CompletedHandler		Sink;
	protected	DateTime						StartedAt		= DateTime.Now;

	public delegate void NodeHandler(TreeNode node);

	public ErrorReportingBase()
		: base(null)
		{
		this.requiresCredentials = false;
		}

	/// <summary>
	/// The exception type and message are kept in FailureCode and FailureMessage. The error node shows
	/// them as "type : message". Nothing is reported when Handler is null.
	/// </summary>
	protected void ReportError(Exception exception, string path)
		{
		FailureCode			= exception.GetType().ToString();
		FailureMessage	= exception.Message;

		TreeNode	node	= new TreeNode(path)
			{
			IsError		= true,
			Checksum	= FailureCode + " : " + FailureMessage
			};

		if (Handler != null)
			{
			Handler(node);
			}
		}
	}
