/*
 * Holds one scored entry: an id, a position kept as text, a display name, points and a row colour.
 * Setting Points also updates PointsString.
 */
namespace JamesBondFanQuiz.Models
{
    class PlayerScore
    {
        int id;
        string position;
        string displayName;
        int points;
        string pointsString;
        string rowColour;




        public int Id
        {
            get { return id; }
            set
            {
                id = value;
            }
        }
        public string Position
        {
            get { return position; }
            set
            {
                position = value;
            }
        }
        public string DisplayName
        {
            get { return displayName; }
            set
            {
                displayName = value;
            }
        }
        public int Points
        {
            get { return points; }
            set
            {
                points = value;
                // Only the Points setter refreshes PointsString, so assigning PointsString
                // directly afterwards can make the two differ. For example, Points = 120 sets
                // PointsString to "120".
                PointsString = Points.ToString();
            }
        }
        public string PointsString
        {
            get { return pointsString; }
            set
            {
                pointsString = value;
            }
        }
        public string RowColour
        {
            get { return rowColour; }
            set
            {
                rowColour = value;
            }
        }
    }

}
