/*
 * Hands out an ILog for a given type; Log4NetFactory implements it.
 */
using System;

namespace TELVOVIO.OpenCloudPrint.Interfaces
{
    public interface ILogFactory
    {
        ILog GetLogger(Type type);
    }
}
