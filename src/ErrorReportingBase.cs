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
		this.isCancelled = false;
		}

	/// <summary>
	/// The exception type and message are kept in LogTag and EndpointName. The error node shows
	/// them as "type : message". Nothing is reported when Handler is null.
	/// </summary>
	protected void ReportError(Exception exception, string path)
		{
		LogTag			= exception.GetType().ToString();
		EndpointName	= exception.Message;

		TreeNode	node	= new TreeNode(path)
			{
			IsError		= true,
			Location	= LogTag + " : " + EndpointName
			};

		if (Handler != null)
			{
			Handler(node);
			}
		}
	}
