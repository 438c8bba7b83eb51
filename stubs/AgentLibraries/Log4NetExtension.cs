// Stand-in for Unity.log4net (not served here): hands each class that the container builds an
// ILog named after that class.
using log4net;
using Unity.Builder;
using Unity.Extension;
using Unity.Strategies;

namespace Unity.log4net
{
    public class Log4NetExtension : UnityContainerExtension
    {
        protected override void Initialize()
        {
            Context.Strategies.Add(new LoggerStrategy(), UnityBuildStage.PreCreation);
        }

        private class LoggerStrategy : BuilderStrategy
        {
            public override void PreBuildUp(ref BuilderContext context)
            {
                if (context.Type == typeof(ILog))
                {
                    context.Existing = LogManager.GetLogger(context.DeclaringType ?? typeof(ILog));
                    context.BuildComplete = true;
                }
            }
        }
    }
}
