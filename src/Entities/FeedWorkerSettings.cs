/*
 * Resource sizing and replica scaling defaults for a feed worker.
 */
namespace BraviNor.Base.Entities;

public sealed record FeedWorkerSettings
(
    double Cpu = 0.5,
    string Memory = "1Gi",
    int MinReplicas = 0,
    int MaxReplicas = 1,
    int QueueTarget = 1
);
