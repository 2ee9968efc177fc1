/*
 * Renders a topic and its lists of tasks, PPE, trainings, chemicals, photos and attendees into one
 * complete HTML document, returned as a single string. Convert is the entry point: it opens the
 * document, calls one private helper per section, and closes the document. Every helper appends to
 * the same StringBuilder, so the order of calls is the order on the page. The tasks table is
 * written every time; the other sections appear only when topic.Sections holds an entry with their
 * id, and for the PPE/training, chemical, photo and footer sections that entry's ForcePageBreak
 * flag can add a page-break wrapper. Model text passes through Encode before insertion, and image
 * files named by path are read from disk and inlined as base64 data URIs.
 */
using SafetyJSA.Models;
using SafetyJSA.ViewModels.Chemical;
using SafetyJSA.ViewModels.PPE;
using SafetyJSA.ViewModels.Photo;
using SafetyJSA.ViewModels.Tasks;
using SafetyJSA.ViewModels.Training;
using System.Net;
using System.Text;

namespace SafetyJSA.Converters
{
    /// <summary>
    /// Instance state is only the readonly IVariables and three constants. Each Convert call builds
    /// a fresh StringBuilder, so one instance can render several documents in turn without output
    /// carrying over.
    /// </summary>
    public class TopicToHtmlConverter
    {
        /// <summary>
        /// Read at render time by AddHeaderSection (DocTitle and UsersFullName) and
        /// AddFooterSection (UsersFullName). A value changed between calls shows up in the next
        /// document.
        /// </summary>
        private readonly IVariables _Variables;

        /// <summary>
        /// Base64 PNG payload placed into a data URI beside a hazard's name when its RiskLetter is
        /// exactly "H". It is used as it stands and is never decoded here.
        /// </summary>
        private const string HighRiskImageBase64 = "iVBORw0KGgoAAAANSUhEUgAAABQAAAAUCAYAAACNiR0NAAAAAXNSR0IArs4c6QAAAARnQU1BAACxjwv8YQUAAAAJcEhZcwAADsQAAA7EAZUrDhsAAAqOaVRYdFhNTDpjb20uYWRvYmUueG1wAAAAAAA8P3hwYWNrZXQgYmVnaW49Iu+7vyIgaWQ9Ilc1TTBNcENlaGlIenJlU3pOVGN6a2M5ZCI/PiA8eDp4bXBtZXRhIHhtbG5zOng9ImFkb2JlOm5zOm1ldGEvIiB4OnhtcHRrPSJBZG9iZSBYTVAgQ29yZSA1LjYtYzE0MCA3OS4xNjA0NTEsIDIwMTcvMDUvMDYtMDE6MDg6MjEgICAgICAgICI+IDxyZGY6UkRGIHhtbG5zOnJkZj0iaHR0cDovL3d3dy53My5vcmcvMTk5OS8wMi8yMi1yZGYtc3ludGF4LW5zIyI+IDxyZGY6RGVzY3JpcHRpb24gcmRmOmFib3V0PSIiIHhtbG5zOnhtcD0iaHR0cDovL25zLmFkb2JlLmNvbS94YXAvMS4wLyIgeG1sbnM6cGhvdG9zaG9wPSJodHRwOi8vbnMuYWRvYmUuY29tL3Bob3Rvc2hvcC8xLjAvIiB4bWxuczpkYz0iaHR0cDovL3B1cmwub3JnL2RjL2VsZW1lbnRzLzEuMS8iIHhtbG5zOnhtcE1NPSJodHRwOi8vbnMuYWRvYmUuY29tL3hhcC8xLjAvbW0vIiB4bWxuczpzdEV2dD0iaHR0cDovL25zLmFkb2JlLmNvbS94YXAvMS4wL3NUeXBlL1Jlc291cmNlRXZlbnQjIiB4bWxuczpzdFJlZj0iaHR0cDovL25zLmFkb2JlLmNvbS94YXAvMS4wL3NUeXBlL1Jlc291cmNlUmVmIyIgeG1sbnM6dGlmZj0iaHR0cDovL25zLmFkb2JlLmNvbS90aWZmLzEuMC8iIHhtbG5zOmV4aWY9Imh0dHA6Ly9ucy5hZG9iZS5jb20vZXhpZi8xLjAvIiB4bXA6Q3JlYXRvclRvb2w9IkFkb2JlIFBob3Rvc2hvcCBDQyAyMDE4IChNYWNpbnRvc2gpIiB4bXA6Q3JlYXRlRGF0ZT0iMjAxOC0xMC0xNVQxMzozNToxMi0wNTowMCIgeG1wOk1ldGFkYXRhRGF0ZT0iMjAxOC0xMC0xNVQxNDo1Mzo0Ny0wNTowMCIgeG1wOk1vZGlmeURhdGU9IjIwMTgtMTAtMTVUMTQ6NTM6NDctMDU6MDAiIHBob3Rvc2hvcDpDb2xvck1vZGU9IjMiIHBob3Rvc2hvcDpJQ0NQcm9maWxlPSJzUkdCIElFQzYxOTY2LTIuMSIgZGM6Zm9ybWF0PSJpbWFnZS9wbmciIHhtcE1NOkluc3RhbmNlSUQ9InhtcC5paWQ6YjM4MDE1NWQtYTg3Zi00NGIzLTk5ODUtYTg3ZjNkY2ZmMjY1IiB4bXBNTTpEb2N1bWVudElEPSJhZG9iZTpkb2NpZDpwaG90b3Nob3A6ZTY1ZTUxODgtZGE1Ny0wZjQwLWI2YTYtOWI1ZjQ0MWI0MjI0IiB4bXBNTTpPcmlnaW5hbERvY3VtZW50SUQ9InhtcC5kaWQ6ODg3YmNlNjEtOWI1Ny00NmY4LWJjMTktNzczYjY0ZjQwNmE3IiB0aWZmOk9yaWVudGF0aW9uPSIxIiB0aWZmOlhSZXNvbHV0aW9uPSI3MjAwMDAvMTAwMDAiIHRpZmY6WVJlc29sdXRpb249IjcyMDAwMC8xMDAwMCIgdGlmZjpSZXNvbHV0aW9uVW5pdD0iMiIgZXhpZjpDb2xvclNwYWNlPSIxIiBleGlmOlBpeGVsWERpbWVuc2lvbj0iNTY3IiBleGlmOlBpeGVsWURpbWVuc2lvbj0iNTY3Ij4gPHBob3Rvc2hvcDpUZXh0TGF5ZXJzPiA8cmRmOkJhZz4gPHJkZjpsaSBwaG90b3Nob3A6TGF5ZXJOYW1lPSJMYXllciAxIiBwaG90b3Nob3A6TGF5ZXJUZXh0PSIiLz4gPHJkZjpsaSBwaG90b3Nob3A6TGF5ZXJOYW1lPSJIIiBwaG90b3Nob3A6TGF5ZXJUZXh0PSJIIi8+IDwvcmRmOkJhZz4gPC9waG90b3Nob3A6VGV4dExheWVycz4gPHhtcE1NOkhpc3Rvcnk+IDxyZGY6U2VxPiA8cmRmOmxpIHN0RXZ0OmFjdGlvbj0iY3JlYXRlZCIgc3RFdnQ6aW5zdGFuY2VJRD0ieG1wLmlpZDo4ODdiY2U2MS05YjU3LTQ2ZjgtYmMxOS03NzNiNjRmNDA2YTciIHN0RXZ0OndoZW49IjIwMTgtMTAtMTVUMTM6MzU6MTItMDU6MDAiIHN0RXZ0OnNvZnR3YXJlQWdlbnQ9IkFkb2JlIFBob3Rvc2hvcCBDQyAyMDE4IChNYWNpbnRvc2gpIi8+IDxyZGY6bGkgc3RFdnQ6YWN0aW9uPSJzYXZlZCIgc3RFdnQ6aW5zdGFuY2VJRD0ieG1wLmlpZDpmNTYwYTMyMS1kMzc4LTQ3ZTgtYTI1OS00OGFhMjdjNWJlMzciIHN0RXZ0OndoZW49IjIwMTgtMTAtMTVUMTQ6NTM6NDctMDU6MDAiIHN0RXZ0OnNvZnR3YXJlQWdlbnQ9IkFkb2JlIFBob3Rvc2hvcCBDQyAyMDE4IChNYWNpbnRvc2gpIiBzdEV2dDpjaGFuZ2VkPSIvIi8+IDxyZGY6bGkgc3RFdnQ6YWN0aW9uPSJjb252ZXJ0ZWQiIHN0RXZ0OnBhcmFtZXRlcnM9ImZyb20gYXBwbGljYXRpb24vdm5kLmFkb2JlLnBob3Rvc2hvcCB0byBpbWFnZS9wbmciLz4gPHJkZjpsaSBzdEV2dDphY3Rpb249ImRlcml2ZWQiIHN0RXZ0OnBhcmFtZXRlcnM9ImNvbnZlcnRlZCBmcm9tIGFwcGxpY2F0aW9uL3ZuZC5hZG9iZS5waG90b3Nob3AgdG8gaW1hZ2UvcG5nIi8+IDxyZGY6bGkgc3RFdnQ6YWN0aW9uPSJzYXZlZCIgc3RFdnQ6aW5zdGFuY2VJRD0ieG1wLmlpZDpiMzgwMTU1ZC1hODdmLTQ0YjMtOTk4NS1hODdmM2RjZmYyNjUiIHN0RXZ0OndoZW49IjIwMTgtMTAtMTVUMTQ6NTM6NDctMDU6MDAiIHN0RXZ0OnNvZnR3YXJlQWdlbnQ9IkFkb2JlIFBob3Rvc2hvcCBDQyAyMDE4IChNYWNpbnRvc2gpIiBzdEV2dDpjaGFuZ2VkPSIvIi8+IDwvcmRmOlNlcT4gPC94bXBNTTpIaXN0b3J5PiA8eG1wTU06RGVyaXZlZEZyb20gc3RSZWY6aW5zdGFuY2VJRD0ieG1wLmlpZDpmNTYwYTMyMS1kMzc4LTQ3ZTgtYTI1OS00OGFhMjdjNWJlMzciIHN0UmVmOmRvY3VtZW50SUQ9InhtcC5kaWQ6ODg3YmNlNjEtOWI1Ny00NmY4LWJjMTktNzczYjY0ZjQwNmE3IiBzdFJlZjpvcmlnaW5hbERvY3VtZW50SUQ9InhtcC5kaWQ6ODg3YmNlNjEtOWI1Ny00NmY4LWJjMTktNzczYjY0ZjQwNmE3Ii8+IDwvcmRmOkRlc2NyaXB0aW9uPiA8L3JkZjpSREY+IDwveDp4bXBtZXRhPiA8P3hwYWNrZXQgZW5kPSJyIj8+WQoN7gAAAQhJREFUOE+1lTEKAjEQRd8GLRQEKwvxFIKFWAjiBaw9hILtnsDOVjyLlc1WgmewEOy0EpQ1YSYgrmFB44NhZv7A3yFkSZJb2GzgeIRKha94PKDZhNkM8jS1jsSJ6TQ37Pf6mQgcDhiqVe0iYL0MSaJdHIzmIosF7HawWqlgWS5FS1MVioQNez0YDGA0UsEyHIrW76tQJGx4u0m+XiU7LhfJfvaBsKHHbeMvxnisYphyQ3dpz2cJV5dQbphl0GpJbLcqhgkbGh3VapId9bpkP/tA+Ybu7Dy+ftXeyScTf+S/R7dr/+XI/MHQLRsRw/2uZQSsl6HT0S4C7TbyBMzncDr99gQ0GrBe8wSI1ZfxPzrvaAAAAABJRU5ErkJggg==";
        /// <summary>
        /// Payload chosen when the hazard's RiskLetter is exactly "M"; it otherwise follows the
        /// same rules as the high-risk constant.
        /// </summary>
        private const string MediumRiskImageBase64 = "iVBORw0KGgoAAAANSUhEUgAAABQAAAAUCAYAAACNiR0NAAAAAXNSR0IArs4c6QAAAARnQU1BAACxjwv8YQUAAAAJcEhZcwAADsQAAA7EAZUrDhsAAApPaVRYdFhNTDpjb20uYWRvYmUueG1wAAAAAAA8P3hwYWNrZXQgYmVnaW49Iu+7vyIgaWQ9Ilc1TTBNcENlaGlIenJlU3pOVGN6a2M5ZCI/PiA8eDp4bXBtZXRhIHhtbG5zOng9ImFkb2JlOm5zOm1ldGEvIiB4OnhtcHRrPSJBZG9iZSBYTVAgQ29yZSA1LjYtYzE0MCA3OS4xNjA0NTEsIDIwMTcvMDUvMDYtMDE6MDg6MjEgICAgICAgICI+IDxyZGY6UkRGIHhtbG5zOnJkZj0iaHR0cDovL3d3dy53My5vcmcvMTk5OS8wMi8yMi1yZGYtc3ludGF4LW5zIyI+IDxyZGY6RGVzY3JpcHRpb24gcmRmOmFib3V0PSIiIHhtbG5zOnhtcD0iaHR0cDovL25zLmFkb2JlLmNvbS94YXAvMS4wLyIgeG1sbnM6cGhvdG9zaG9wPSJodHRwOi8vbnMuYWRvYmUuY29tL3Bob3Rvc2hvcC8xLjAvIiB4bWxuczpkYz0iaHR0cDovL3B1cmwub3JnL2RjL2VsZW1lbnRzLzEuMS8iIHhtbG5zOnhtcE1NPSJodHRwOi8vbnMuYWRvYmUuY29tL3hhcC8xLjAvbW0vIiB4bWxuczpzdEV2dD0iaHR0cDovL25zLmFkb2JlLmNvbS94YXAvMS4wL3NUeXBlL1Jlc291cmNlRXZlbnQjIiB4bWxuczpzdFJlZj0iaHR0cDovL25zLmFkb2JlLmNvbS94YXAvMS4wL3NUeXBlL1Jlc291cmNlUmVmIyIgeG1sbnM6dGlmZj0iaHR0cDovL25zLmFkb2JlLmNvbS90aWZmLzEuMC8iIHhtbG5zOmV4aWY9Imh0dHA6Ly9ucy5hZG9iZS5jb20vZXhpZi8xLjAvIiB4bXA6Q3JlYXRvclRvb2w9IkFkb2JlIFBob3Rvc2hvcCBDQyAyMDE4IChNYWNpbnRvc2gpIiB4bXA6Q3JlYXRlRGF0ZT0iMjAxOC0xMC0xNVQxMzozMjoyNy0wNTowMCIgeG1wOk1ldGFkYXRhRGF0ZT0iMjAxOC0xMC0xNVQxNDo1MjoyMS0wNTowMCIgeG1wOk1vZGlmeURhdGU9IjIwMTgtMTAtMTVUMTQ6NTI6MjEtMDU6MDAiIHBob3Rvc2hvcDpDb2xvck1vZGU9IjMiIHBob3Rvc2hvcDpJQ0NQcm9maWxlPSJzUkdCIElFQzYxOTY2LTIuMSIgZGM6Zm9ybWF0PSJpbWFnZS9wbmciIHhtcE1NOkluc3RhbmNlSUQ9InhtcC5paWQ6YmQzZWI1ODgtNGEyMS00OTBmLThkMTUtYjBjNmZjZjI2NWFjIiB4bXBNTTpEb2N1bWVudElEPSJhZG9iZTpkb2NpZDpwaG90b3Nob3A6NDVhZGVhYjQtNDQzNi0wNDQ5LWI5YTgtMTYxN2Q4NThlZjJkIiB4bXBNTTpPcmlnaW5hbERvY3VtZW50SUQ9InhtcC5kaWQ6MDIxZjNiNjMtZDgyZC00Y2NkLWFhZmEtNDlhOTk2Njk2MDk5IiB0aWZmOk9yaWVudGF0aW9uPSIxIiB0aWZmOlhSZXNvbHV0aW9uPSI3MjAwMDAvMTAwMDAiIHRpZmY6WVJlc29sdXRpb249IjcyMDAwMC8xMDAwMCIgdGlmZjpSZXNvbHV0aW9uVW5pdD0iMiIgZXhpZjpDb2xvclNwYWNlPSIxIiBleGlmOlBpeGVsWERpbWVuc2lvbj0iNTY3IiBleGlmOlBpeGVsWURpbWVuc2lvbj0iNTY3Ij4gPHBob3Rvc2hvcDpUZXh0TGF5ZXJzPiA8cmRmOkJhZz4gPHJkZjpsaSBwaG90b3Nob3A6TGF5ZXJOYW1lPSJNIiBwaG90b3Nob3A6TGF5ZXJUZXh0PSJNIi8+IDwvcmRmOkJhZz4gPC9waG90b3Nob3A6VGV4dExheWVycz4gPHhtcE1NOkhpc3Rvcnk+IDxyZGY6U2VxPiA8cmRmOmxpIHN0RXZ0OmFjdGlvbj0iY3JlYXRlZCIgc3RFdnQ6aW5zdGFuY2VJRD0ieG1wLmlpZDowMjFmM2I2My1kODJkLTRjY2QtYWFmYS00OWE5OTY2OTYwOTkiIHN0RXZ0OndoZW49IjIwMTgtMTAtMTVUMTM6MzI6MjctMDU6MDAiIHN0RXZ0OnNvZnR3YXJlQWdlbnQ9IkFkb2JlIFBob3Rvc2hvcCBDQyAyMDE4IChNYWNpbnRvc2gpIi8+IDxyZGY6bGkgc3RFdnQ6YWN0aW9uPSJzYXZlZCIgc3RFdnQ6aW5zdGFuY2VJRD0ieG1wLmlpZDo1ZWNhNTgwNC03MGM1LTQ5MWQtOTNiMS1jNDQ2ZWFmMTQzOWIiIHN0RXZ0OndoZW49IjIwMTgtMTAtMTVUMTQ6NTI6MjEtMDU6MDAiIHN0RXZ0OnNvZnR3YXJlQWdlbnQ9IkFkb2JlIFBob3Rvc2hvcCBDQyAyMDE4IChNYWNpbnRvc2gpIiBzdEV2dDpjaGFuZ2VkPSIvIi8+IDxyZGY6bGkgc3RFdnQ6YWN0aW9uPSJjb252ZXJ0ZWQiIHN0RXZ0OnBhcmFtZXRlcnM9ImZyb20gYXBwbGljYXRpb24vdm5kLmFkb2JlLnBob3Rvc2hvcCB0byBpbWFnZS9wbmciLz4gPHJkZjpsaSBzdEV2dDphY3Rpb249ImRlcml2ZWQiIHN0RXZ0OnBhcmFtZXRlcnM9ImNvbnZlcnRlZCBmcm9tIGFwcGxpY2F0aW9uL3ZuZC5hZG9iZS5waG90b3Nob3AgdG8gaW1hZ2UvcG5nIi8+IDxyZGY6bGkgc3RFdnQ6YWN0aW9uPSJzYXZlZCIgc3RFdnQ6aW5zdGFuY2VJRD0ieG1wLmlpZDpiZDNlYjU4OC00YTIxLTQ5MGYtOGQxNS1iMGM2ZmNmMjY1YWMiIHN0RXZ0OndoZW49IjIwMTgtMTAtMTVUMTQ6NTI6MjEtMDU6MDAiIHN0RXZ0OnNvZnR3YXJlQWdlbnQ9IkFkb2JlIFBob3Rvc2hvcCBDQyAyMDE4IChNYWNpbnRvc2gpIiBzdEV2dDpjaGFuZ2VkPSIvIi8+IDwvcmRmOlNlcT4gPC94bXBNTTpIaXN0b3J5PiA8eG1wTU06RGVyaXZlZEZyb20gc3RSZWY6aW5zdGFuY2VJRD0ieG1wLmlpZDo1ZWNhNTgwNC03MGM1LTQ5MWQtOTNiMS1jNDQ2ZWFmMTQzOWIiIHN0UmVmOmRvY3VtZW50SUQ9InhtcC5kaWQ6MDIxZjNiNjMtZDgyZC00Y2NkLWFhZmEtNDlhOTk2Njk2MDk5IiBzdFJlZjpvcmlnaW5hbERvY3VtZW50SUQ9InhtcC5kaWQ6MDIxZjNiNjMtZDgyZC00Y2NkLWFhZmEtNDlhOTk2Njk2MDk5Ii8+IDwvcmRmOkRlc2NyaXB0aW9uPiA8L3JkZjpSREY+IDwveDp4bXBtZXRhPiA8P3hwYWNrZXQgZW5kPSJyIj8+BfRQrQAAAahJREFUOE+tlctKw0AUhs8kk9T0bhXrokoRUegTKLgUBS+Lgn0AH05BxO4Uu5f6DoK4UKkLqW3Ty6JJxnNm0lLapIu0H5zMnzOTf+YMk4QJpPFxBa7bAsZ0iIIQLnCeh83iDbCv93PRaT6Cpvm9EfFcgFz+GjTPaYKOZmS4UGBxjvsLWtQyg2DAAb1nER7ONlThOrRHKk96lKcxQcwY0kBjZQeKpVfY3n+Grb3a2KiwW8VcDfvqYFqlQNNZQwxNz4CVOIBE+hTjBLgZk3uUzJblvZU4BF1fk2OnCSwZi5NXZ9iQbTJ9iUbHUjvDH9kKf8w0IYaKXvtJtvHMBRqeSd1tVWUbxlxDxgxpmspWsNwKDHp1XFrwykbMN9QssFv3eM7iYJgFsP/uUFt+bzAhhkxd0ajbfpCaIE25eYQYqjRjJgy6ttREv/ONuZjULORR9vl2JPr2C87sZxAPzxedvfErhWeQ4IZ6Z6lf56p/BOVSq+XgaWigYaqHGFZPmoI05UhPmk0Sko7O8g3p47gsBDi4FTwHLm4obepCgevi+jos8Rewgb+AW/gHJbCwLTYY6HcAAAAASUVORK5CYII=";
        /// <summary>
        /// Default risk icon. AddTasksSection starts from this one and replaces it only for "M" or
        /// "H", so any other letter, a lowercase letter or null all show this image.
        /// </summary>
        private const string LowRiskImageBase64 = "iVBORw0KGgoAAAANSUhEUgAAABQAAAAUCAYAAACNiR0NAAAAAXNSR0IArs4c6QAAAARnQU1BAACxjwv8YQUAAAAJcEhZcwAADsQAAA7EAZUrDhsAAAZ+aVRYdFhNTDpjb20uYWRvYmUueG1wAAAAAAA8P3hwYWNrZXQgYmVnaW49Iu+7vyIgaWQ9Ilc1TTBNcENlaGlIenJlU3pOVGN6a2M5ZCI/PiA8eDp4bXBtZXRhIHhtbG5zOng9ImFkb2JlOm5zOm1ldGEvIiB4OnhtcHRrPSJBZG9iZSBYTVAgQ29yZSA1LjYtYzE0MCA3OS4xNjA0NTEsIDIwMTcvMDUvMDYtMDE6MDg6MjEgICAgICAgICI+IDxyZGY6UkRGIHhtbG5zOnJkZj0iaHR0cDovL3d3dy53My5vcmcvMTk5OS8wMi8yMi1yZGYtc3ludGF4LW5zIyI+IDxyZGY6RGVzY3JpcHRpb24gcmRmOmFib3V0PSIiIHhtbG5zOnhtcD0iaHR0cDovL25zLmFkb2JlLmNvbS94YXAvMS4wLyIgeG1sbnM6eG1wTU09Imh0dHA6Ly9ucy5hZG9iZS5jb20veGFwLzEuMC9tbS8iIHhtbG5zOnN0RXZ0PSJodHRwOi8vbnMuYWRvYmUuY29tL3hhcC8xLjAvc1R5cGUvUmVzb3VyY2VFdmVudCMiIHhtbG5zOnBob3Rvc2hvcD0iaHR0cDovL25zLmFkb2JlLmNvbS9waG90b3Nob3AvMS4wLyIgeG1sbnM6ZGM9Imh0dHA6Ly9wdXJsLm9yZy9kYy9lbGVtZW50cy8xLjEvIiB4bXA6Q3JlYXRvclRvb2w9IkFkb2JlIFBob3Rvc2hvcCBDQyAyMDE4IChNYWNpbnRvc2gpIiB4bXA6Q3JlYXRlRGF0ZT0iMjAxOC0xMC0xNVQxMzoyOToyNC0wNTowMCIgeG1wOk1ldGFkYXRhRGF0ZT0iMjAxOC0xMC0xNVQxMzoyOToyNC0wNTowMCIgeG1wOk1vZGlmeURhdGU9IjIwMTgtMTAtMTVUMTM6Mjk6MjQtMDU6MDAiIHhtcE1NOkluc3RhbmNlSUQ9InhtcC5paWQ6MTA4ZDY0NjAtMGQ5Yy00ODc1LThkMWYtZTJlZTMxYjBlZjI5IiB4bXBNTTpEb2N1bWVudElEPSJhZG9iZTpkb2NpZDpwaG90b3Nob3A6YWVmZWZhYWUtMmVkNi0wOTRlLTk2MTQtNTM4NTM2NWE4ODc2IiB4bXBNTTpPcmlnaW5hbERvY3VtZW50SUQ9InhtcC5kaWQ6OTkwNzRmMTktMDczOS00MzAxLWI4ZmYtY2M3NGUwNDBhYTRjIiBwaG90b3Nob3A6Q29sb3JNb2RlPSIzIiBwaG90b3Nob3A6SUNDUHJvZmlsZT0ic1JHQiBJRUM2MTk2Ni0yLjEiIGRjOmZvcm1hdD0iaW1hZ2UvcG5nIj4gPHhtcE1NOkhpc3Rvcnk+IDxyZGY6U2VxPiA8cmRmOmxpIHN0RXZ0OmFjdGlvbj0iY3JlYXRlZCIgc3RFdnQ6aW5zdGFuY2VJRD0ieG1wLmlpZDo5OTA3NGYxOS0wNzM5LTQzMDEtYjhmZi1jYzc0ZTA0MGFhNGMiIHN0RXZ0OndoZW49IjIwMTgtMTAtMTVUMTM6Mjk6MjQtMDU6MDAiIHN0RXZ0OnNvZnR3YXJlQWdlbnQ9IkFkb2JlIFBob3Rvc2hvcCBDQyAyMDE4IChNYWNpbnRvc2gpIi8+IDxyZGY6bGkgc3RFdnQ6YWN0aW9uPSJzYXZlZCIgc3RFdnQ6aW5zdGFuY2VJRD0ieG1wLmlpZDoxMDhkNjQ2MC0wZDljLTQ4NzUtOGQxZi1lMmVlMzFiMGVmMjkiIHN0RXZ0OndoZW49IjIwMTgtMTAtMTVUMTM6Mjk6MjQtMDU6MDAiIHN0RXZ0OnNvZnR3YXJlQWdlbnQ9IkFkb2JlIFBob3Rvc2hvcCBDQyAyMDE4IChNYWNpbnRvc2gpIiBzdEV2dDpjaGFuZ2VkPSIvIi8+IDwvcmRmOlNlcT4gPC94bXBNTTpIaXN0b3J5PiA8cGhvdG9zaG9wOlRleHRMYXllcnM+IDxyZGY6QmFnPiA8cmRmOmxpIHBob3Rvc2hvcDpMYXllck5hbWU9IkwiIHBob3Rvc2hvcDpMYXllclRleHQ9IkwiLz4gPC9yZGY6QmFnPiA8L3Bob3Rvc2hvcDpUZXh0TGF5ZXJzPiA8L3JkZjpEZXNjcmlwdGlvbj4gPC9yZGY6UkRGPiA8L3g6eG1wbWV0YT4gPD94cGFja2V0IGVuZD0iciI/PnSaFtEAAAFSSURBVDhPY/wPBIE76hg+//rKwMTIzEAO+Pv/L4MQOy/DavcGBsaA7bX/N9zZz8DKygmVJg/8/vWNIVrTk4HpE9BlIMPYmVkpwixAMz7+/sbAxMzIBLWDcgAyC69pX35+Yfjy4yPDl9/foSKEAU4DQYZNtS9i2BMwiSFXJ5BoQ3G78O8vBh95CwZnGSMGUzENIP8PVAI/wOvl739+gelff3+DaWIA9WIECgbGQHCEfH3N8OULBP/EEwR4DWRkZATT+frBDP/LrzP8LzgFxgYiKjgNxWMgIwMnMxuUjQpgFmEDjK6bSv4feHYRnH3QwZdv7xkY/mG6hJVTEEP9D2CK8FawwO9lHi5BBh4eMQyMzXIYGJhYJgUw/f3/D8qkHIDMYuIBlmO/f/8AZq8/FOE/f34w8LBwMDD+/vvnv/e2SmAV8A1cnpEDQC4TAFYB27zbGQBRMamZijTKUQAAAABJRU5ErkJggg==";


        /// <summary>
        /// Keeps the given IVariables for the header and footer helpers, which are the only members
        /// that read it.
        /// </summary>
        public TopicToHtmlConverter(IVariables variables)
        {
            _Variables = variables;
        }

        /// <summary>
        /// The order of sections in the output is set by the sequence of calls below, not by the
        /// order of topic.Sections. Each list is emitted in the order it is given; nothing here
        /// sorts, filters or removes duplicates.
        /// </summary>
        public string Convert(
            Topic topic,
            List<DisplayTaskViewModel> tasks,
            List<DisplayPPEViewModel> ppe,
            List<DisplayTrainingViewModel> trainings,
            List<DisplayChemicalViewModel> chemicals,
            List<DisplayPhotoViewModel> photos,
            List<JSAUser> attendees)
        {
            // One builder is shared by every helper. Each helper writes its section's markup
            // straight into it, so moving a call moves that section on the page.
            var sb = new StringBuilder();

            // Must run before any section helper, because the helpers write only body content and
            // rely on the html and body tags already being open.
            AddDocumentStart(sb);

            // The header needs only that some section has the header id. Its ForcePageBreak flag
            // is never read, so the header cannot be pushed to a new page.
            if (topic.Sections.Where(x => x.SectionId == Sections.Header.GetInt()).Any())
            {
                AddHeaderSection(topic, sb);
            }

            // Written whether or not topic.Sections has a tasks entry. An empty tasks list still
            // produces the table with its column headings.
            AddTasksSection(tasks, sb);

            // FirstOrDefault takes the first entry with this id, so when ids repeat, only that
            // first entry's ForcePageBreak counts.
            var pplSection = topic.Sections.FirstOrDefault(x => x.SectionId == Sections.TrainingPPE.GetInt());

            if (pplSection != null)
            {
                // Only the exact string "Y" turns on the page break. "y", "N", empty or null all
                // leave it off.
                AddPPEAndTrainingSection(ppe, trainings, sb, pplSection.ForcePageBreak == "Y");
            }

            // Same lookup pattern as the PPE/training section: a missing entry drops the whole
            // chemicals table, even when the chemicals list has items.
            var chemSection = topic.Sections.FirstOrDefault(x => x.SectionId == Sections.Chemical.GetInt());

            if (chemSection != null)
            {
                AddChemicalsSection(chemicals, sb, chemSection.ForcePageBreak == "Y");
            }

            // A missing photos entry drops the photo grid entirely, and no image files are read.
            var photoSection = topic.Sections.FirstOrDefault(x => x.SectionId == Sections.Photos.GetInt());

            if (photoSection != null)
            {
                AddPhotosSection(photos, sb, photoSection.ForcePageBreak == "Y");
            }

            var footerSection = topic.Sections.FirstOrDefault(x => x.SectionId == Sections.Footer.GetInt());

            if (footerSection != null)
            {
                // The topic is passed so the footer can show its Number. Author and date come from
                // elsewhere, as in the header.
                AddFooterSection(topic, sb, footerSection.ForcePageBreak == "Y");
            }

            // The attendees section has no page-break option; its section entry only switches the
            // sign-off table on or off.
            var attendeesSection = topic.Sections.FirstOrDefault(x => x.SectionId == Sections.Attendees.GetInt());

            if (attendeesSection != null)
            {
                AddAttendeesSection(attendees, sb);
            }

            // Closes the body and html tags opened by AddDocumentStart, so it must stay the last
            // append.
            AddDocumentEnd(sb);

            // The full document as one string, with the images embedded inline, so nothing else is
            // needed to display it.
            return sb.ToString();
        }

        /// <summary>
        /// Lays attendees out three to a row, each cell holding an optional signature image above
        /// the encoded first and last name.
        /// </summary>
        private void AddAttendeesSection(List<JSAUser> attendees, StringBuilder sb)
        {
            sb.AppendLine("<br />");

            sb.AppendLine("<h2>I have reviewed and understand the above Job Safety Analysis Plan:</h2>");

            sb.AppendLine("<table width=\"100%\" cellspacing=\"0\" rules=\"all\" border=\"1\" id=\"gvAttendees\" style=\"border-collapse:collapse;\"><tbody>");

            sb.AppendLine("<tr>");

            // j is the 1-based position the next cell takes in the current row, cycling 1→2→3→1.
            int j = 1;

            foreach (JSAUser u in attendees)
            {
                string img = string.Empty;

                // A blank or whitespace SignatureFile skips the image. The cell keeps the same
                // line breaks so names line up with signed cells.
                if (!string.IsNullOrWhiteSpace(u.SignatureFile))
                {
                    // If the path does not exist on disk this returns an empty string, and an img
                    // tag with an empty data URI is still written.
                    var d = ConvertImageToBase64(u.SignatureFile);
                    img = $"<img src=\"data:image/png;base64,{d}\" height=\"30px\">";
                    sb.AppendLine($"<td width=\"33%\">{img}<br />{Encode(u.FirstName)} {Encode(u.LastName)}<br /></td>");
                }
                else
                {
                    sb.AppendLine($"<td width=\"33%\"><br />{Encode(u.FirstName)} {Encode(u.LastName)}<br /></td>");
                }

                // After the third cell the row is closed and a new one opened straight away, so a
                // row is always open when the loop ends.
                if (j == 3)
                {
                    sb.AppendLine("</tr><tr>");

                    j = 1;
                }
                else
                {
                    j++;
                }
            }

            // Pads the last row to three cells. Example: 4 attendees fill row one (j returns to 1
            // after the third), the fourth leaves j at 2, and two blank cells are added. With 5
            // attendees j ends at 3 and one blank cell is added.
            if (j == 2)
            {
                sb.AppendLine("<td width=\"33%\"><br>&nbsp;&nbsp;<br /></td>");
                sb.AppendLine("<td width=\"33%\"><br>&nbsp;&nbsp;<br /></td>");
            }
            else if (j == 3)
            {
                sb.AppendLine("<td width=\"33%\"><br>&nbsp;&nbsp;<br /></td>");
            }

            // Closes the row left open by the loop after adding one more empty cell. With no
            // attendees at all, the table holds just this single row.
            sb.AppendLine("<td></td></tr>");

            sb.AppendLine("</tbody></table><br />");
        }

        /// <summary>
        /// Shows the author, render date and topic reference number. The author is the current user
        /// from IVariables, not a value stored on the topic.
        /// </summary>
        private void AddFooterSection(Topic topic, StringBuilder sb, bool forcePageBreak)
        {
            // The wrapper div opened here carries the CSS page-break-before rule that starts the
            // footer on a new printed page.
            if (forcePageBreak)
            {
                sb.AppendLine("<div style=\"page-break-before: always;\">");
            }

            sb.AppendLine("<table cellspacing=\"0\" rules=\"all\" border=\"1\" style=\"width:99%; min-height:120px;\"><tbody><tr><td>");

            sb.AppendLine("<div style=\"min-height: 120px; position: relative; width:100%;\">");

            sb.AppendLine("<div style=\"float: left; width: 50%;\">");

            sb.AppendLine("  <div style =\"height: 2px;\">&nbsp;</div>");

            // On Android each label/value line is wrapped in a p element; other platforms get the
            // bare divs. The open and close checks must stay paired.
            if (DeviceInfo.Platform == DevicePlatform.Android)
            {
                sb.AppendLine("<p>");
            }

            sb.AppendLine(" <div style=\"height: 24px; font-size: 14pt; padding-left: 10px;\">");

            sb.AppendLine("<div style=\"float:left; width: 150px;\">Authored By:&nbsp;&nbsp;</div>");

            sb.AppendLine("<div style=\"height: 24px;\">" + Encode(_Variables.UsersFullName) + "</div>");

            sb.AppendLine(" </div>");

            if (DeviceInfo.Platform == DevicePlatform.Android)
            {
                sb.AppendLine("</p>");
            }

            if (DeviceInfo.Platform == DevicePlatform.Android)
            {
                sb.AppendLine("<p>");
            }

            sb.AppendLine("<div style=\"height: 24px; font-size: 14pt; padding-left: 10px;\">");

            sb.AppendLine("<div style=\"float:left; width: 150px;\">Updated Date:&nbsp;&nbsp;</div>");

            // The date is taken when the document is rendered, not from the topic. It is formatted
            // as two-digit month, two-digit day and four-digit year, joined by hyphens.
            sb.AppendLine("<div style=\"height: 24px;\">" + DateTime.Now.ToString("MM-dd-yyyy") + "</div>");

            sb.AppendLine("</div>");

            if (DeviceInfo.Platform == DevicePlatform.Android)
            {
                sb.AppendLine("</p>");
            }

            if (DeviceInfo.Platform == DevicePlatform.Android)
            {
                sb.AppendLine("<p>");
            }

            sb.AppendLine("<div style=\"height: 24px; font-size: 14pt; padding-left: 10px;\">");

            sb.AppendLine("<div style=\"float:left; width: 150px;\">Ref. Number:&nbsp;&nbsp;</div>");

            // Encode turns a null Number into null, which string concatenation treats as empty, so
            // the value cell is left blank.
            sb.AppendLine("<div style=\"height: 24px;\">" + Encode(topic.Number) + "</div>");

            sb.AppendLine("</div>");

            if (DeviceInfo.Platform == DevicePlatform.Android)
            {
                sb.AppendLine("</p>");
            }

            sb.AppendLine("</div></div>");

            sb.AppendLine("</td></tr></tbody></table>");
        }

        /// <summary>
        /// Writes a two-column table with one row per chemical: the name on the left and the
        /// description on the right.
        /// </summary>
        private void AddChemicalsSection(List<DisplayChemicalViewModel> chemicals, StringBuilder sb, bool forcePageBreak)
        {
            string chemNameColWidth = "280px";
            string chemDescColWidth = "655px";
            // Spliced into each style attribute in front of a "; " separator, so the value itself
            // carries no trailing semicolon.
            string fontSize = "font-size: 12";

            sb.AppendLine("<br />");

            // Opens a div with a page-break-before style so the chemicals table starts on a new
            // printed page.
            if (forcePageBreak)
            {
                sb.AppendLine("<div style=\"page-break-before: always;\">");
            }

            sb.AppendLine("<table cellspacing=\"0\" rules=\"all\" border=\"1\" id=\"gvChemicals\" style=\"border-collapse:collapse;\">");

            sb.AppendLine("<tr>");

            sb.AppendLine("<th scope=\"col\" style=\"" + fontSize + "; background-color: silver; width: " + chemNameColWidth + "; min-width: " + chemNameColWidth + "; max-width: " + chemNameColWidth + ";\">Chemicals</th>");

            sb.AppendLine("<th scope=\"col\" style=\"" + fontSize + "; background-color: silver; width: " + chemDescColWidth + "; min-width: " + chemDescColWidth + "; max-width: " + chemDescColWidth + ";\">Chemical Description</th>");

            sb.AppendLine("</tr>");

            // One row per chemical in list order. An empty list leaves just the heading row.
            foreach (var x in chemicals)
            {
                sb.AppendLine("<tr>");

                sb.AppendLine("<td valign=\"top\" style=\"width:" + chemNameColWidth + ";\">");

                sb.AppendLine("<div>");

                // Both cells share a 50px minimum height, so short entries still give rows of even
                // height.
                sb.AppendLine("<div style=\"" + fontSize + "; min-height: 50px; padding-left: 2px;\">" + Encode(x.Name) + "</div>");

                sb.AppendLine("</div>");

                sb.AppendLine("</td>");

                sb.AppendLine("<td valign=\"top\" style=\"height:100%; width:" + chemDescColWidth + ";\">");

                sb.AppendLine("<div>");

                sb.AppendLine("<div style=\"" + fontSize + "; min-height: 50px; padding-left: 2px;\">" + Encode(x.Description) + "</div>");

                sb.AppendLine("</div>");

                sb.AppendLine("</td>");

                sb.AppendLine("</tr>");
            }

            sb.AppendLine("</table><br />");
        }

        /// <summary>
        /// Lays photos out three per row and four rows per table. Each new table repeats the
        /// heading row, which keeps long photo lists in smaller blocks.
        /// </summary>
        private void AddPhotosSection(List<DisplayPhotoViewModel> photos, StringBuilder sb, bool forcePageBreak)
        {
            sb.AppendLine("<br />");

            string picwidth = "250px";
            string col1width = "313px";
            string col2width = "313px";
            string col3width = "313px";
            string fontsize = "smaller";
            string padding = "padding-left: 10px; padding-right: 10px;";
            string tblwidth = "280px";

            if (forcePageBreak)
            {
                sb.AppendLine("<div style=\"page-break-before: always;\">");
            }

            // Opens a new table and writes its silver heading row. It is called once up front and
            // again each time a table fills up.
            Action firstrow = (() =>
            {
                sb.AppendLine("<table cellspacing=\"0\" rules=\"all\" border=\"1\" id=\"ContentPlaceHolder1_gvPhotos\" style=\"border-collapse:collapse;\"><tbody>");

                sb.AppendLine("<tr>");

                sb.AppendLine("<td scope=\"col\" style=\"background-color: silver; width:" + col1width + ";\">Photo(s)</td>");

                sb.AppendLine("<td scope=\"col\" style=\"background-color: silver; width:" + col2width + ";\">&nbsp;</td>");

                sb.AppendLine("<td scope=\"col\" style=\"background-color: silver; width:" + col3width + ";\">&nbsp;</td>");

                sb.AppendLine("</tr>");
            });

            Action endtable = (() =>
            {
                sb.AppendLine("</tbody></table><br />");
            });

            Action newrow = (() =>
            {
                sb.AppendLine("<tr>");
            });

            // Writes one photo cell: the inline image, then a small nested table with the encoded
            // description above the encoded task.
            Action<string, DisplayPhotoViewModel> adddata = ((photo_html, photo) =>
            {
                sb.AppendLine("<td align=\"left\" valign=\"top\" style=\"width:" + picwidth + ";\">");
                sb.AppendLine("<div>");
                sb.AppendLine("<div style=\"min-height: 30px; text-align: center; padding-top: 2px;\">");
                sb.AppendLine(photo_html);
                sb.AppendLine("<br /><table width=\"" + tblwidth + "\"><tbody><tr><td width=\"" + tblwidth + "\"><div style=\"" + padding + " font-size: " + fontsize + ";\">" + Encode(photo.Description) + "</div></td></tr>");
                sb.AppendLine("<tr><td width=\"" + tblwidth + "\"><div style=\"" + padding + " font-size: " + fontsize + ";\">" + Encode(photo.Task) + "</div></td></tr></tbody></table>");
                sb.AppendLine("</div>");
                sb.AppendLine("</div>");
                sb.AppendLine("</td>");
            });

            Action donewrow = (() =>
            {
                sb.AppendLine("</tr>");
            });

            // A blank cell sized like a photo cell, used to pad a part-filled last row out to
            // three columns.
            Action missedrowadd = (() =>
            {
                sb.AppendLine("<td align=\"left\" valign=\"top\" style=\"width:" + picwidth + ";\">");
                sb.AppendLine("<div>");
                sb.AppendLine("<div style=\"min-height: 30px; text-align: center;\">");
                sb.AppendLine("<br /><span style=\"font-size: smaller;\">&nbsp;</span>");
                sb.AppendLine("<br /><span style=\"font-size: smaller;\">&nbsp;</span>");
                sb.AppendLine("</div>");
                sb.AppendLine("</div>");
                sb.AppendLine("</td>");
            });

            firstrow();

            // col is the column (1–3) the next photo fills; nRows counts the rows opened in the
            // current table and goes up only when a row starts.
            int col = 1;
            int nRows = 0;

            foreach (var x in photos)
            {
                // Built for every photo before the column check. A file missing on disk gives an
                // img tag with an empty data URI, and the cell is still written.
                string photo_html = "<p><img src=\"data:image/png;base64," + ConvertImageToBase64(x.File) + "\" width=\"" + picwidth + "\"></p>";

                if (col == 1)
                {
                    // A fifth row would exceed the four-row limit, so the current table is closed
                    // and a new one opened. Example: with 14 photos, photos 1–12 fill table one;
                    // photo 13 closes it, opens table two and resets nRows to 0 before the row is
                    // counted.
                    if (nRows == 4)
                    {
                        endtable();
                        firstrow();
                        nRows = 0;
                    }

                    newrow();

                    adddata(photo_html, x);

                    col++;

                    nRows++;
                }
                else if (col == 2)
                {
                    adddata(photo_html, x);

                    col++;
                }
                else if (col == 3)
                {
                    adddata(photo_html, x);

                    donewrow();

                    col = 1;
                }
            }

            // Pads the last row. Example: 14 photos leave col at 3 after photo 14, so one blank
            // cell is added; 13 photos leave col at 2, so two blank cells are added. When col is
            // back at 1, the last row was already closed.
            if (col == 2)
            {
                missedrowadd();
                missedrowadd();
                donewrow();
            }
            else if (col == 3)
            {
                missedrowadd();
                donewrow();
            }

            // Closes the last table opened. With no photos it closes a table that holds only its
            // heading row.
            endtable();
        }

        /// <summary>
        /// Writes one table with a single row: the PPE names in one cell and the training names in
        /// the other, each as a list separated by line breaks.
        /// </summary>
        private void AddPPEAndTrainingSection(List<DisplayPPEViewModel> ppe, List<DisplayTrainingViewModel> trainings, StringBuilder sb, bool forcePageBreak)
        {
            string pplNameColWidth = "467px";
            string trainingNameColWidth = "468px";
            string fontSize = "font-size: 12";

            if (forcePageBreak)
            {
                sb.AppendLine("<div style=\"page-break-before: always;\">");
            }

            pplNameColWidth = "467px"; trainingNameColWidth = "468px";

            sb.AppendLine("<table cellspacing=\"0\" rules=\"all\" border=\"1\" id=\"gvTrainingPPE\" style=\"border-collapse:collapse;\">");

            sb.AppendLine("<tr>");
            sb.AppendLine("<th scope=\"col\" style=\"" + fontSize + "; background-color: silver; width: " + trainingNameColWidth + "; min-width: " + trainingNameColWidth + "; max-width: " + trainingNameColWidth + ";\">Required PPE</th>");
            sb.AppendLine("<th scope=\"col\" style=\"" + fontSize + "; background-color: silver; width: " + pplNameColWidth + "; min-width: " + pplNameColWidth + "; max-width: " + pplNameColWidth + ";\">Required Training</th>");
            sb.AppendLine("</tr>");

            // Each name is encoded before it is joined in; only the wrapper markup built here is
            // left raw. An empty list gives an empty floated div.
            var ppes = "<div style='width: 100%'><div style='float:left; min-width:210px; padding-top:5px;'>";
            foreach (var x in ppe)
            {
                ppes += Encode(x.Name) + "<br />";
            }
            ppes += "</div></div>";

            // Same pattern as the PPE list, producing the second cell's content.
            var trainings2 = "<div style='width: 100%'><div style='float:left; min-width:210px; padding-top:5px;'>";
            foreach (var x in trainings)
            {
                trainings2 += Encode(x.Name) + "<br />";
            }
            trainings2 += "</div></div>";

            // Both lists go into this one row, so the table has exactly one data row however many
            // items there are.
            sb.AppendLine("<tr>");

            sb.AppendLine("<td valign=\"top\" style=\"width:" + pplNameColWidth + ";\">");

            sb.AppendLine("<div>");

            sb.AppendLine("<div style=\"" + fontSize + "; min-height: 50px;\">" + ppes + "</div>");

            sb.AppendLine("</div>");

            sb.AppendLine("</td>");

            sb.AppendLine("<td valign=\"top\" style=\"height:100%; width:" + trainingNameColWidth + ";\">");

            sb.AppendLine("<div>");

            sb.AppendLine("<div style=\"" + fontSize + "; min-height: 50px;\">" + trainings2 + "</div>");

            sb.AppendLine("</div>");

            sb.AppendLine("</td>");

            sb.AppendLine("</tr>");

            sb.AppendLine("</table>");
        }

        /// <summary>
        /// Writes a bordered box with the document title at the lower right and labelled topic
        /// fields on the left, followed by the topic name centred beneath it.
        /// </summary>
        private void AddHeaderSection(Topic topic, StringBuilder sb)
        {
            sb.AppendLine("<table cellspacing=\"0\" rules=\"all\" border=\"1\" style=\"width:99%; min-height:120px;\"><tbody><tr><td>");

            sb.AppendLine("<div style=\"min-height: 120px; position: relative; width:100%;\">");

            // The title div is absolutely positioned at the bottom right of the relatively
            // positioned 120px-high box, so it does not push the field lines down.
            sb.AppendLine("<div style=\"font-size: 34pt; padding-right: 10px; position:absolute; bottom: 0; right:0; width: 540px; height: 50px; text-align: right;\">");

            sb.AppendLine("<span>" + Encode(_Variables.DocTitle) + "</span>");

            sb.AppendLine("<div style=\"height: 2px;\">&nbsp;</div>");

            sb.AppendLine("</div>");

            sb.AppendLine("<div style=\"float: left; width: 50%;\">");

            sb.AppendLine("<div style =\"height: 2px;\">&nbsp;</div>");

            // Same Android-only p wrapping as the footer, repeated for each of the five field
            // lines below.
            if (DeviceInfo.Platform == DevicePlatform.Android)
            {
                sb.AppendLine("<p>");
            }

            sb.AppendLine("<div style=\"height: 24px; font-size: 14pt; padding-left: 10px;\">");

            sb.AppendLine("<div style=\"float:left; width: 150px;\">Division:&nbsp;&nbsp;</div>");

            sb.AppendLine("<div style=\"height: 24px;\">" + Encode(topic.Division) + "</div>");

            sb.AppendLine("</div>");

            if (DeviceInfo.Platform == DevicePlatform.Android)
            {
                sb.AppendLine("</p>");
            }

            if (DeviceInfo.Platform == DevicePlatform.Android)
            {
                sb.AppendLine("<p>");
            }

            sb.AppendLine("<div style=\"height: 24px; font-size: 14pt; padding-left: 10px;\">");

            sb.AppendLine("<div style=\"float:left; width: 150px;\">Project:&nbsp;&nbsp;</div>");

            sb.AppendLine("<div style=\"height: 24px;\">" + Encode(topic.Project) + "</div>");

            sb.AppendLine("</div>");

            if (DeviceInfo.Platform == DevicePlatform.Android)
            {
                sb.AppendLine("</p>");
            }

            if (DeviceInfo.Platform == DevicePlatform.Android)
            {
                sb.AppendLine("<p>");
            }

            sb.AppendLine("<div style=\"height: 24px; font-size: 14pt; padding-left: 10px;\">");

            sb.AppendLine("<div style=\"float:left; width: 150px;\">Location Descr.:&nbsp;&nbsp;</div>");

            // Location is encoded like the other topic fields; a null value leaves the cell empty.
            sb.AppendLine("<div style=\"height: 24px;\">" + Encode(topic.Location) + "</div>");

            sb.AppendLine("</div>");

            if (DeviceInfo.Platform == DevicePlatform.Android)
            {
                sb.AppendLine("</p>");
            }

            if (DeviceInfo.Platform == DevicePlatform.Android)
            {
                sb.AppendLine("<p>");
            }

            sb.AppendLine("<div style=\"height: 24px; font-size: 14pt; padding-left: 10px;\">");

            sb.AppendLine("<div style=\"float:left; width: 150px;\">Ref. Number:&nbsp;&nbsp;</div>");

            sb.AppendLine("<div style=\"height: 24px;\">" + Encode(topic.Number) + "</div>");

            sb.AppendLine("</div>");

            if (DeviceInfo.Platform == DevicePlatform.Android)
            {
                sb.AppendLine("</p>");
            }

            if (DeviceInfo.Platform == DevicePlatform.Android)
            {
                sb.AppendLine("<p>");
            }

            sb.AppendLine("<div style=\"height: 24px; font-size: 14pt; padding-left: 10px;\">");

            sb.AppendLine("<div style=\"float:left; width: 150px;\">Authored By:&nbsp;&nbsp;</div>");

            // The author shown is the current user from IVariables, as in the footer.
            sb.AppendLine("<div style=\"height: 24px;\">" + Encode(_Variables.UsersFullName) + "</div>");

            sb.AppendLine("</div>");

            if (DeviceInfo.Platform == DevicePlatform.Android)
            {
                sb.AppendLine("</p>");
            }

            if (DeviceInfo.Platform == DevicePlatform.Android)
            {
                sb.AppendLine("<p>");
            }

            sb.AppendLine("<div style=\"height: 24px; font-size: 14pt; padding-left: 10px;\">");

            sb.AppendLine("<div style=\"float:left; width: 150px;\">Updated Date:&nbsp;&nbsp;</div>");

            // Render-time date in the same month-day-year form the footer uses, not a stored
            // update date.
            sb.AppendLine("<div style=\"height: 24px;\">" + DateTime.Now.ToString("MM-dd-yyyy") + "</div>");

            sb.AppendLine("</div>");

            if (DeviceInfo.Platform == DevicePlatform.Android)
            {
                sb.AppendLine("</p>");
            }

            sb.AppendLine("</div>");

            sb.AppendLine("</div>");

            sb.AppendLine("</td></tr></tbody></table>");

            // The topic name sits outside the bordered table in larger centred text.
            sb.AppendLine("<div style=\"width: 100%; font-size: 24pt; text-align: center;\">");
            sb.AppendLine(Encode(topic.Name));
            sb.AppendLine("</div>");
        }

        /// <summary>
        /// Writes the tasks table. Each task's number and name cells span all rows of its hazards
        /// and controls, and each hazard cell spans its own controls.
        /// </summary>
        private void AddTasksSection(List<DisplayTaskViewModel> tasks, StringBuilder sb)
        {
            string taskNumColWidth = "30px";
            string taskNameColWidth = "240px";
            string hazardNameColWidth = "250px";
            string controlNameColWidth = "250px";
            string fontSize = "font-size: 12";

            sb.AppendLine("<table cellspacing=\"0\" rules=\"all\" border=\"1\" id=\"gvTasks\" style=\"width:99%; border-collapse:collapse;\">");

            sb.AppendLine("<tr>");

            sb.AppendLine("<th scope=\"col\" style=\"" + fontSize + "; background-color: silver; width:" + taskNumColWidth + "; min-width: " + taskNumColWidth + "; max-width:" + taskNumColWidth + ";\">#</th>");

            sb.AppendLine("<th scope=\"col\" style=\"" + fontSize + "; background-color: silver; width:" + taskNameColWidth + "; min-width: " + taskNameColWidth + "; max-width:" + taskNameColWidth + ";\">Task</th>");

            sb.AppendLine("<th scope=\"col\" style=\"" + fontSize + "; background-color: silver; width:" + hazardNameColWidth + "; min-width: " + hazardNameColWidth + "; max-width:" + hazardNameColWidth + ";\">Hazard</th>");

            sb.AppendLine("<th scope=\"col\" style=\"" + fontSize + "; background-color: silver; width:" + controlNameColWidth + "; min-width: " + controlNameColWidth + "; max-width:" + controlNameColWidth + ";\">Control</th>");

            sb.AppendLine("</tr>");

            foreach (var x in tasks)
            {
                // The task's rowspan is the total number of controls across its hazards. Example:
                // hazards with 2 and 1 controls give rowspan 3. A task with no hazards, or whose
                // hazards have no controls, spans one row.
                var sumOfControls = Math.Max(1, x.Hazards.Sum(x => x.Controls.Count));

                // The row opened here holds the task cells plus its first hazard and that hazard's
                // first control, which is where the rowspans begin.
                sb.AppendLine("<tr>");

                // The task number is encoded like any text value, since Encode accepts any object
                // and uses its ToString.
                sb.AppendLine("<td align=\"center\" valign=\"top\" rowspan=\"" + sumOfControls.ToString() + "\" style=\"width:30px;\">" + Encode(x.Number) + "</td>");

                sb.AppendLine("<td valign='top' rowspan='" + sumOfControls.ToString() + "' style='width:" + taskNameColWidth + ";'>");
                sb.Append("<div>");
                sb.Append("<div style=\"" + fontSize + "; padding-left: 2px;\">" + Encode(x.Name) + "</div>");
                sb.Append("</div>");
                sb.Append("</td>");

                // Example trace: hazard A with controls A1 and A2, then hazard B with B1. Row 1
                // holds the task, A and A1; row 2 holds only A2; row 3 opens for B and holds B and
                // B1.
                foreach (var y in x.Hazards)
                {
                    // Every hazard after the first starts a new row, because the first one shares
                    // the task's row.
                    if (x.Hazards.IndexOf(y) > 0)
                    {
                        sb.AppendLine("<tr>");
                    }

                    // The hazard's rowspan is its own control count, or one row for a hazard with
                    // no controls yet. The counts summed here must agree with the rows emitted, or
                    // the columns shift.
                    var cntrlCount = Math.Max(1, y.Controls.Count);

                    sb.AppendLine("<td valign=\"top\" rowspan=\"" + cntrlCount.ToString() + "\" style=\"height:100%; width:" + hazardNameColWidth + ";\">");

                    sb.AppendLine("<div style=\"\">");

                    string hzdImg = string.Empty;

                    // The risk icon is added only when the hazard says it is visible; otherwise
                    // the name stands alone.
                    if (y.IsRiskLevelVisible)
                    {
                        // Starts from the low-risk image; the exact, case-sensitive letters "M"
                        // and "H" replace it, and everything else keeps it.
                        string riskImg = LowRiskImageBase64;

                        if (y.RiskLetter == "M")
                        {
                            riskImg = MediumRiskImageBase64;
                        }

                        if (y.RiskLetter == "H")
                        {
                            riskImg = HighRiskImageBase64;
                        }

                        // The icon markup is appended after the encoded name and is not itself
                        // encoded, because it is built here from a constant.
                        hzdImg = "&nbsp;&nbsp;<img src=\"data:image/png;base64," + riskImg + "\" width=\"20px\" style=\"padding-top:8px;\">";
                    }

                    sb.AppendLine("<div style=\"" + fontSize + "; padding-left: 2px;\">" + Encode(y.Name) + hzdImg + "</div>");
                    sb.AppendLine("</div>");

                    sb.AppendLine("</td>");

                    // The first control shares the hazard's row; later controls open their own
                    // rows. Each control cell closes its row.
                    foreach (var cntrl in y.Controls)
                    {
                        if (y.Controls.IndexOf(cntrl) > 0)
                        {
                            sb.AppendLine("<tr>");
                        }

                        sb.AppendLine("<td valign=\"top\" style=\"width:" + controlNameColWidth + ";\">");

                        sb.AppendLine("<div>");

                        sb.AppendLine("<div style=\"" + fontSize + "; padding-left: 2px;\">" + Encode(cntrl.Name) + "</div>");

                        sb.AppendLine("</div>");

                        sb.AppendLine("</td>");

                        sb.AppendLine("</tr>");
                    }
                }
            }

            sb.AppendLine("</table>");
        }

        /// <summary>
        /// Opens the html, head and body elements that AddDocumentEnd later closes.
        /// </summary>
        private void AddDocumentStart(StringBuilder sb)
        {
            sb.AppendLine("<html>");

            sb.AppendLine("<head><title>JSA</title></head><body>");
        }

        private void AddDocumentEnd(StringBuilder sb)
        {
            sb.AppendLine("</body></html>");
        }

        /// <summary>
        /// Reads a whole image file and returns it as base64 for an inline data URI. Callers always
        /// label the result as PNG.
        /// </summary>
        private string ConvertImageToBase64(string imageFilePath)
        {
            // A path that does not exist yields an empty string rather than an exception, so a
            // missing photo or signature leaves an empty image instead of stopping the render.
            if (!File.Exists(imageFilePath))
            {
                return string.Empty;
            }

            // The whole file is loaded into memory at once, so each inlined image costs its full
            // size in bytes plus the larger base64 string.
            var bytes = File.ReadAllBytes(imageFilePath);
            var base64 = System.Convert.ToBase64String(bytes);

            return base64;
        }

        /// <summary>
        /// Turns any value into HTML-safe text through its ToString. A null value gives null, which
        /// concatenation and interpolation render as nothing.
        /// </summary>
        private static string Encode(object value)
        {
            return WebUtility.HtmlEncode(value?.ToString());
        }
    }
}
