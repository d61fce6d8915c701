/*
 * Contract for adding and reading scores, comments and question answers, with each call taking the
 * contributable item it concerns.
 */
using System.Collections.Generic;

namespace RENLAREL.Contributions
{
    public interface IContributionEngine
    {
        void AddScore(IContributable contributable, string user, string contributableId, int score);
        IEnumerable<IScore> GetScores(IContributable contributable);
        
        void AddNewComment(IContributable contributable, string user, string contributableId, string commentText);
        /// <summary>
        /// A reply joins an existing thread by its Guid, whereas AddNewComment takes a
        /// contributableId instead.
        /// </summary>
        void AddCommentToThread(IContributable contributable, string user, string commentText, System.Guid threadID);
        IEnumerable<IComment> GetComments(IContributable contributable);
        
        void AddNewQuestionAnwer(IContributable contributable, string questionID, string answerString);
        /// <summary>
        /// This overload takes an int answer, although IAnswerOfQuestion stores Answer as a string.
        /// </summary>
        void AddNewQuestionAnwer(IContributable contributable, string questionID, int answerInt);
        IEnumerable<IAnswerOfQuestion> GetAllQuestionAnswers(IContributable contributable);
        IEnumerable<IAnswerOfQuestion> GetAllQuestionAnswers(IContributable contributable, string questionID);
    }
}
