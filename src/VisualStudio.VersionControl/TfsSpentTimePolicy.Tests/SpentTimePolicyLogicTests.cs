/*
 * Unit tests for how SpentTimePolicyLogic reads changeset comments, with '#' followed by digits
 * marking a work item id and '@' followed by digits marking hours spent. Each test builds a fresh
 * instance, passes one comment string and checks the result. The ids come back as an indexable
 * list, and the hours come back as a success flag plus an out value. The tests also pin down what
 * happens when a marker is separated from its number by a space.
 */
using System;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using TFS.VersionControl.TfsSpentTimePolicy;

namespace TfsSpentTimePolicy.Tests
{
    [TestClass]
    public class SpentTimePolicyLogicTests
    {
        #region Regex around work items

        [TestMethod]
        public void TypicalChangesetComment()
        {
            // Arrange
            var comment = "FIXED: Bug #13 @2";

            // The same comment goes to both parsers. Each one ignores the other's marker, so "#13"
            // is not counted as hours and "@2" is not counted as a work item.
            var expectedWorkItemId = 13;
            var expectedHours = 2;

            var sut = new SpentTimePolicyLogic();

            // Act
            var actualWorkItemIds = sut.GetWorkItemsFromString(comment);
            var actualHours = default(int);
            // default(int) is 0 before the call. The method's result and out value are what the
            // asserts check, so this starting value does not matter.
            var foundHours = sut.TryGetHoursFromString(comment, out actualHours);

            // Assert
            Assert.IsNotNull(actualWorkItemIds);
            Assert.AreEqual(1, actualWorkItemIds.Count);
            Assert.AreEqual(expectedWorkItemId, actualWorkItemIds[0]);

            Assert.AreEqual(true, foundHours);
            Assert.AreEqual(expectedHours, actualHours);
        }

        [TestMethod]
        public void GetWorkItemsFromString_SingleID()
        {
            // Arrange
            var comment = "This is a comment which has to do with #13";

            var expectedId = 13;

            // Act
            var sut = new SpentTimePolicyLogic();
            var actualWorkItemIds = sut.GetWorkItemsFromString(comment);

            // Assert
            Assert.IsNotNull(actualWorkItemIds);
            Assert.AreEqual(1, actualWorkItemIds.Count);
            Assert.AreEqual(expectedId, actualWorkItemIds[0]);
        }

        [TestMethod]
        public void GetWorkItemsFromString_SingleID_2()
        {
            // Arrange
            var comment = "This is a comment where WI #13 has been worked on";

            // The id sits in the middle of the sentence, so a match does not depend on the number
            // ending the comment.
            var expectedId = 13;

            // Act
            var sut = new SpentTimePolicyLogic();
            var actualWorkItemIds = sut.GetWorkItemsFromString(comment);

            // Assert
            Assert.IsNotNull(actualWorkItemIds);
            Assert.AreEqual(1, actualWorkItemIds.Count);
            Assert.AreEqual(expectedId, actualWorkItemIds[0]);
        }

        [TestMethod]
        public void GetWorkItemsFromString_SadPath()
        {
            // Arrange
            var comment = "There should not be a whitespace in-between # 13";

            // Act
            var sut = new SpentTimePolicyLogic();
            // "# 13" has a space after the marker, so it gives no match.
            var actualWorkItemIds = sut.GetWorkItemsFromString(comment);

            // Assert
            Assert.IsNull(actualWorkItemIds);
        }

        [TestMethod]
        public void GetWorkItemsFromString_MultipleIDs()
        {
            // Arrange
            var comment = "This is a comment which has to do with #13 and #14";

            // The asserts use indexes 0 and 1, so ids must come back in the order they appear in
            // the comment.
            var expectedId1 = 13;
            var expectedId2 = 14;

            // Act
            var sut = new SpentTimePolicyLogic();
            var actualWorkItemIds = sut.GetWorkItemsFromString(comment);

            // Assert
            Assert.IsNotNull(actualWorkItemIds);
            Assert.AreEqual(2, actualWorkItemIds.Count);
            Assert.AreEqual(expectedId1, actualWorkItemIds[0]);
            Assert.AreEqual(expectedId2, actualWorkItemIds[1]);
        }

        #endregion

        #region RegEx around hours

        [TestMethod]
        public void GetHoursFromString_SingleInt()
        {
            // Arrange
            var comment = "This is a comment and I needed @13 hours!";

            var expectedHours = 13;

            // Act
            var sut = new SpentTimePolicyLogic();
            var actualHours = default(int);
            var foundHours = sut.TryGetHoursFromString(comment, out actualHours);

            // Assert
            Assert.AreEqual(true, foundHours);
            Assert.AreEqual(expectedHours, actualHours);
        }

        [TestMethod]
        public void GetHoursFromString_SingleInt_2()
        {
            // Arrange
            var comment = "This is a comment. @13";

            // "@13" is the very last token, right after a period, so a match does not depend on
            // text or whitespace following the number.
            var expectedHours = 13;

            // Act
            var sut = new SpentTimePolicyLogic();
            var actualHours = default(int);
            var foundHours = sut.TryGetHoursFromString(comment, out actualHours);

            // Assert
            Assert.AreEqual(true, foundHours);
            Assert.AreEqual(expectedHours, actualHours);
        }

        [TestMethod]
        public void GetHoursFromString_SadPath()
        {
            // Arrange
            var comment = "This is a comment and I needed @ 13 hours!";

            // A failed parse must report false and also set hours to -1. It does not leave the
            // caller's value alone: 158 sets it to 0, yet -1 is expected.
            var expectedHours = -1;

            // Act
            var sut = new SpentTimePolicyLogic();
            var actualHours = default(int);
            var foundHours = sut.TryGetHoursFromString(comment, out actualHours);

            // Assert
            Assert.AreEqual(false, foundHours);
            Assert.AreEqual(expectedHours, actualHours);
        }

        [TestMethod]
        public void GetHoursFromString_MultipleInts()
        {
            // Arrange
            var comment = "This is a comment and I needed @13 and @2 hours!";

            // Two hour markers are added together, so @13 plus @2 gives 15. Only the first match
            // would give 13.
            var expectedHours = 15;

            var sut = new SpentTimePolicyLogic();

            //Act
            var actualHours = default(int);
            var foundHours = sut.TryGetHoursFromString(comment, out actualHours);

            //Assert
            Assert.AreEqual(true, foundHours);
            Assert.AreEqual(expectedHours, actualHours);
        }

        #endregion
    }
}
