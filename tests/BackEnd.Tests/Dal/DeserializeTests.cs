using Dradetix.DataAccessLayer;
using Xunit;

namespace BackEnd.Tests.Dal
{
    public enum Colour { Red = 1, Green = 2 }

    [TableMap("d1_person")]
    public class Person
    {
        [Key, FieldMap("id")] public int mId;
        [FieldMap("name")] public string mName;
        [FieldMap("colour")] public Colour mColour;
    }

    public class DeserializeTests
    {
        [Fact]
        public void DeserializeMapsRowsToObjects()
        {
            MariaDb.Run("drop table if exists d1_person",
                "create table d1_person (id int primary key, name varchar(50), colour int)",
                "insert into d1_person values (1, 'Ann', 1), (2, 'Bob', 2)");

            Person[] people = MariaDb.Stream().Deserialize<Person>("select * from d1_person order by id");

            Assert.Equal(2, people.Length);
            Assert.Equal("Ann", people[0].mName);
            Assert.Equal(Colour.Green, people[1].mColour);
            Assert.Equal(2, people[1].mId);
        }
    }
}
