/*
 * One contribution recording a text answer to a question.
 */
namespace RENLAREL.Contributions
{
    public interface IAnswerOfQuestion : IContribution 
    {
        string QuestionId { get; set; }
        string Answer { get; set; }
    }
}
