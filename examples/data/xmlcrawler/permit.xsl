<?xml version="1.0" encoding="utf-8"?>
<!-- IF template (kind = permit): the same item marked permit becomes one DOCUMENT item under the parent named after the file -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:param name="xmlName" />
  <xsl:template match="/order">
    <ITEMS>
      <ITEM ITEMTYPE_KEY="DOCUMENT" IT_PARENT_KEY="{$xmlName}">
        <TEXT1><xsl:value-of select="title" /></TEXT1>
        <TEXT2>permit</TEXT2>
        <DOCUMENT_DATE><xsl:value-of select="date" /></DOCUMENT_DATE>
      </ITEM>
    </ITEMS>
  </xsl:template>
</xsl:stylesheet>
