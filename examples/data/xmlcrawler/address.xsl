<?xml version="1.0" encoding="utf-8"?>
<!-- Template of the CSV crawl: each <record> of a chunk becomes a DOCUMENT item; street and city
     come from the extension object (BAG postcode lookup), TEXT4 is the key of the department item
     whose TEXT1 is the record's dept, NUM1 the number of records in the chunk -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform" xmlns:ext="Ext-Obj" exclude-result-prefixes="ext">
  <xsl:param name="xmlName" />
  <xsl:template match="/root">
    <ITEMS>
      <xsl:for-each select="record">
        <ITEM ITEMTYPE_KEY="DOCUMENT" IT_PARENT_KEY="{$xmlName}">
          <TEXT1><xsl:value-of select="name" /></TEXT1>
          <TEXT2><xsl:value-of select="ext:StreetName(string(zip), string(house))" /></TEXT2>
          <TEXT3><xsl:value-of select="ext:CityName(string(zip), string(house))" /></TEXT3>
          <TEXT4><xsl:value-of select="ext:GetLookupValue('XMLCRAWLER-DEPT', string(dept), 'TEXT1')" /></TEXT4>
          <NUM1><xsl:value-of select="count(../record)" /></NUM1>
        </ITEM>
      </xsl:for-each>
    </ITEMS>
  </xsl:template>
</xsl:stylesheet>
