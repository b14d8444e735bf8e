using System;
using System.Xml.Serialization;

namespace Seagull.Integrations.Integrations
{
  [Serializable]
  [XmlRoot("DeploymentScheduleIntegration")]
  public class DeploymentScheduleIntegration : ScheduledEventIntegration
  {
    DeploymentScheduleMethod _deploymentScheduleMethod;

    public void InitializeProperties_DeploymentScheduleIntegration()
    {
      DaysOfMonth = new int[] { 1 };
      Name = Properties.Resources.DefaultValue_DeploymentAction_Name;
      TypeName = MakeIntegrationTypeName(Name);
    }

    [XmlElement]
    public Guid ScheduledDeploymentGUID { get; set; }

    [XmlElement]
    public Guid DeploymentFileGUID { get; set; }

    /// <summary>
    /// This setter also sets the inherited ScheduleMethod. RightNow and any value not listed map to
    /// Daily. XmlSerializer goes through this setter, so both stay in step after loading.
    /// </summary>
    [XmlElement]
    public DeploymentScheduleMethod DeploymentScheduleMethod
    {
      get { return _deploymentScheduleMethod; }
      set
      {
        _deploymentScheduleMethod = value;

        switch (value)
        {
          case DeploymentScheduleMethod.OnSpecifiedDate:
            ScheduleMethod = ScheduleMethod.OneTime;
            break;
          case DeploymentScheduleMethod.OnSpecifiedDayOfWeek:
            ScheduleMethod = ScheduleMethod.Weekly;
            break;
          case DeploymentScheduleMethod.OnSpecifiedDayOfMonth:
            ScheduleMethod = ScheduleMethod.Monthly;
            break;
          case DeploymentScheduleMethod.OnSpecifiedWeekDayOfMonth:
            ScheduleMethod = ScheduleMethod.MonthlyDayOfWeek;
            break;
         default:
            ScheduleMethod = ScheduleMethod.Daily;
            break;

        }
      }
    }

    public DeploymentScheduleIntegration()
      : base()
    {
      InitializeProperties_DeploymentScheduleIntegration();
    }

    /// <summary>
    /// Unless the method is RightNow, this waits until the next scheduled time, then runs the
    /// actions once. Cancelling during the wait ends it early, and the exception is thrown before
    /// any action runs.
    /// </summary>
    protected override ActionContext OnRun(ActionContext actionContext, IntegrationAction actionCopy)
    {
      WriteMessage(actionContext, ActionMessageLevel.Info, "Starting DeploymentScheduleIntegration Action...");
      DeploymentScheduleIntegration properties = actionCopy as DeploymentScheduleIntegration;
      DateTime time = DateTime.Now;

      // First check to see if we want to exit before we even start the run
      ThrowIfCanceled();

      // Check to see if a wait is necessary due to the schedule settings
      if (DeploymentScheduleMethod != DeploymentScheduleMethod.RightNow)
      {
        // figure out how long to wait for the next schedule interval
        TimeSpan timespanToWait = GetNextSchedule(properties, time, TriggerCount == 0, actionContext).Subtract(DateTime.Now);

        // if waiting time is up, execute actions
        // otherwise, return immediately
        if (timespanToWait.TotalMilliseconds > 0)
        {
          // wait for our interval to pass, but exit if a cancellation has been requested
          CancelToken.WaitHandle.WaitOne(timespanToWait);
        }

        // If we're still here, lets check again to see if we've been cancelled
        // before we continue with the real work
        ThrowIfCanceled();
      }

      // The actions receive the context from Clone(); the caller gets back the original
      // actionContext.
      ExecuteActions(actionContext.Clone(), properties);

      time = DateTime.Now;
      WriteMessage(actionContext, ActionMessageLevel.Info, "DeploymentScheduleIntegration Action Stopped.");

      return actionContext;
    }

    protected override void OnRunCanceled(ActionContext actionContext)
    {
      base.OnRunCanceled(actionContext);
    }


    /// <summary>
    /// An exception from the actions counts as a failed run. It is reported only as a warning and
    /// not rethrown. The trigger count is increased in every case.
    /// </summary>
    private void ExecuteActions(ActionContext actionContext, DeploymentScheduleIntegration properties)
    {
      bool passed = false;
      try
      {
        RunActions(actionContext);
        passed = Actions.RunSuccessfully;
      }
      catch (Exception)
      {
        passed = false;
        WriteMessage(actionContext, ActionMessageLevel.Warning, string.Format(Properties.Resources.Msg_ScheduledEventIntegration_StopRunningActions, Name));
      }
      finally
      {
        IncreaseTriggerCount(passed);
      }
    }

    /// <summary>
    /// Gives the next run time without waiting. RightNow yields the current time; otherwise it uses
    /// the same first-run flag as OnRun and no action context.
    /// </summary>
    public DateTime GetScheduledTime()
    {
      if (DeploymentScheduleMethod == DeploymentScheduleMethod.RightNow)
        return DateTime.Now;

      DeploymentScheduleIntegration properties = Clone() as DeploymentScheduleIntegration;

      return GetNextSchedule(properties, DateTime.Now, TriggerCount == 0, null);
    }

  }

}
