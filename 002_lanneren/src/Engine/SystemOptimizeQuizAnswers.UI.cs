/*
 * Keeps four yes/no quiz answers and an advice value on each instance, and when the type loads
 * builds static tables of managed function pointers that read them. The static constructor calls
 * one Init method per table. Each Init method takes the address of a static reader, casts it to
 * nint and stores it. Every table has one slot except the game-flag table, which holds three
 * readers for PlaysFaceit, PlaysValorant and PlaysOtherKernelAc.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using System.Management;
using Newtonsoft.Json;
using System.Runtime.CompilerServices;
using System.Collections.Concurrent;
using Microsoft.Win32;
using System.Security.Principal;
using Microsoft.UI.Xaml.Media.Animation;
namespace lanneren.Engine
{
    public sealed partial class SystemOptimizeQuizAnswers
    {
        /// <summary>
        /// Each answer field is exposed only through its matching static reader below, which
        /// returns the field unchanged.
        /// </summary>
        private bool firstAnswer;
        private bool secondAnswer;
        private bool thirdAnswer;
        private bool fourthAnswer;
        private SystemOptimizeAdvice advice;

        /// <summary>
        /// Entries are raw method addresses stored as nint, so a caller must cast an entry back to
        /// delegate*&lt;SystemOptimizeQuizAnswers, bool&gt; before calling it, or to the
        /// SystemOptimizeAdvice-returning form for adviceReaders.
        /// </summary>
        private static nint[] firstAnswerReaders;
        private static nint[] secondAnswerReaders;
        private static nint[] thirdAnswerReaders;
        private static nint[] fourthAnswerReaders;
        private static nint[] adviceReaders;
        private static nint[] gameFlagReaders;
        private static nint[] callbackPointers;

        /// <summary>
        /// Each Init method creates and fills only its own array, so the order of these calls
        /// changes no result. The runtime runs this constructor once, before the type is first
        /// used.
        /// </summary>
        static SystemOptimizeQuizAnswers()
        {
            InitCallbackPointers();
            InitGameFlagReaders();
            InitAdviceReaders();
            InitFourthAnswerReaders();
            InitThirdAnswerReaders();
            InitSecondAnswerReaders();
            InitFirstAnswerReaders();
        }

        private static bool ReadFirstAnswer(SystemOptimizeQuizAnswers answers) => answers.firstAnswer;

        private static unsafe void InitFirstAnswerReaders()
        {
            // Taking the address of a static method is only allowed in an unsafe context, which is
            // why every Init method is marked unsafe.
            delegate*<SystemOptimizeQuizAnswers, bool> reader = &ReadFirstAnswer;
            firstAnswerReaders = new nint[1];
            firstAnswerReaders[0] = (nint)reader;
        }

        private static bool ReadSecondAnswer(SystemOptimizeQuizAnswers answers) => answers.secondAnswer;

        private static unsafe void InitSecondAnswerReaders()
        {
            delegate*<SystemOptimizeQuizAnswers, bool> reader = &ReadSecondAnswer;
            secondAnswerReaders = new nint[1];
            secondAnswerReaders[0] = (nint)reader;
        }

        private static bool ReadThirdAnswer(SystemOptimizeQuizAnswers answers) => answers.thirdAnswer;

        private static unsafe void InitThirdAnswerReaders()
        {
            delegate*<SystemOptimizeQuizAnswers, bool> reader = &ReadThirdAnswer;
            thirdAnswerReaders = new nint[1];
            thirdAnswerReaders[0] = (nint)reader;
        }

        private static bool ReadFourthAnswer(SystemOptimizeQuizAnswers answers) => answers.fourthAnswer;

        private static unsafe void InitFourthAnswerReaders()
        {
            delegate*<SystemOptimizeQuizAnswers, bool> reader = &ReadFourthAnswer;
            fourthAnswerReaders = new nint[1];
            fourthAnswerReaders[0] = (nint)reader;
        }

        private static SystemOptimizeAdvice ReadAdvice(SystemOptimizeQuizAnswers answers) => answers.advice;

        private static unsafe void InitAdviceReaders()
        {
            // This pointer type differs from the bool readers, so an entry of adviceReaders must
            // not be cast back as a bool reader.
            delegate*<SystemOptimizeQuizAnswers, SystemOptimizeAdvice> reader = &ReadAdvice;
            adviceReaders = new nint[1];
            adviceReaders[0] = (nint)reader;
        }

        private static bool ReadPlaysFaceit(SystemOptimizeQuizAnswers answers) => answers.PlaysFaceit;

        private static bool ReadPlaysValorant(SystemOptimizeQuizAnswers answers) => answers.PlaysValorant;

        private static bool ReadPlaysOtherKernelAc(SystemOptimizeQuizAnswers answers) => answers.PlaysOtherKernelAc;

        private static unsafe void InitGameFlagReaders()
        {
            delegate*<SystemOptimizeQuizAnswers, bool> faceitReader = &ReadPlaysFaceit;
            delegate*<SystemOptimizeQuizAnswers, bool> valorantReader = &ReadPlaysValorant;
            delegate*<SystemOptimizeQuizAnswers, bool> otherKernelAcReader = &ReadPlaysOtherKernelAc;
            // Slots are fixed by position: 0 reads PlaysFaceit, 1 reads PlaysValorant and 2 reads
            // PlaysOtherKernelAc.
            gameFlagReaders = new nint[3];
            gameFlagReaders[0] = (nint)faceitReader;
            gameFlagReaders[1] = (nint)valorantReader;
            gameFlagReaders[2] = (nint)otherKernelAcReader;
        }

        private static unsafe void InitCallbackPointers()
        {
            // This allocates a single slot and leaves it at its default value, since nothing in
            // this file writes to it.
            callbackPointers = new nint[1];
        }
    }

}
