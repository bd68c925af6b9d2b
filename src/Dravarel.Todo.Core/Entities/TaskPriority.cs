/*
 * Task priority, stored as its integer value: Low is 0, Medium 1 and High 2.
 */
namespace Dravarel.Todo.Core.Entities;

public enum TaskPriority
{
    Low,
    Medium,
    High
}
